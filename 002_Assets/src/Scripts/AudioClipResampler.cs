using System;
using NAudio.Dsp;

namespace VRSketch4 {
	public class AudioClipResampler {
		WdlResampler _resampler;
		float[] _out_buffer;
		float _expansion_ratio;

		public readonly int SourceRate;
		public readonly int TargetRate;

		public AudioClipResampler(int source_rate, int target_rate) {
			SourceRate = source_rate;
			TargetRate = target_rate;

			if (source_rate != target_rate) {
				_resampler = new WdlResampler();
				_resampler.SetMode(true, 2, false);     //interp = true, filtercnt = 2, sinc = false
				_resampler.SetFilterParms();        //default filter parms
				_resampler.SetRates(source_rate, target_rate);

				_out_buffer = System.Array.Empty<float>();

				//allocation guesstimate for the Push operation
				_expansion_ratio = (float)target_rate / source_rate;
			}
		}

		public ArraySegment<float> PushData(ArraySegment<float> samples) {
			if (_resampler == null)
				return samples;

			//feed the samples
			_resampler.SetFeedMode(true);
			int inbuffer_len = _resampler.ResamplePrepare(
				samples.Count,
				1,
				out float[] inbuffer,   //actually allocated buffer
				out int inbuffer_offset
			);
			Array.Copy(samples.Array, samples.Offset, inbuffer, inbuffer_offset, inbuffer_len);

			//reallocate if necessary
			int reserve = (int)(samples.Count * _expansion_ratio * 2 + 512);
			if (_out_buffer.Length < reserve)
				_out_buffer = new float[reserve + 512];

			//enough space to contain the expanded results
			int newobtained = _resampler.ResampleOut(_out_buffer, 0, inbuffer_len, reserve, 1);
			return new ArraySegment<float>(_out_buffer, 0, newobtained);
		}

		public void PullData(ArraySegment<float> out_samples, Action<ArraySegment<float>> fill_in) {
			if (_resampler == null) {
				fill_in(out_samples);
				return;
			}

			//allocate what we need for the fill_in operation and tell to do it
			_resampler.SetFeedMode(false);
			int inbuffer_len = _resampler.ResamplePrepare(
				out_samples.Count,
				1,
				out float[] inbuffer,
				out int inbuffer_offset
			);
			ArraySegment<float> inbuffer_a = new ArraySegment<float>(inbuffer, inbuffer_offset, inbuffer_len);
			fill_in(inbuffer_a);

			//and now to the output
			_resampler.ResampleOut(out_samples.Array, out_samples.Offset, inbuffer_len, out_samples.Count, 1);
		}
	}
}
