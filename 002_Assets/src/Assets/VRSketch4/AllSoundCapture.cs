/*
 * Records two mono 16-bit WAV files at once. One holds the sound reaching the scene's
 * AudioListener, taken by a component attached to it; the other holds microphone data pushed
 * through ReceiveMicrophoneData. Each stream stops writing once its sample time reaches
 * current_video_frame_count times video_frame_duration, so the audio never runs ahead of the video
 * frames counted so far. Each file begins with a zeroed 44-byte header, which is overwritten with
 * the real one when recording ends. Update must be called regularly while recording, and Done
 * closes the microphone file and hands back both paths.
 */
using System;
using System.IO;
using UnityEngine;

namespace VRSketch4
{
	public class AllSoundCapture
	{
		CapturePlayedAudio cpa;
		AudioMicrophoneCapture amc;
		FileStream amc_f;
		const int WAV_HEADER_SIZE = 44;
		readonly string path1, path2;
		byte[] byte_buf = new byte[0];
		/// <summary>
		/// Volatile because OnAudioFilterRead reads it on Unity's audio thread while other code
		/// advances it.
		/// </summary>
		internal volatile int current_video_frame_count;
		double video_frame_duration;
		/// <summary>
		/// Taken from the last microphone callback; stays 48000 in the header if no microphone data
		/// was written.
		/// </summary>
		int recorded_sample_rate = 48000;
		long n_samples2;

		class CapturePlayedAudio : MonoBehaviour
		{
			public string outputPath;
			internal AllSoundCapture all_sound_capture;
			object f_lock = new object();
			FileStream f;
			byte[] byte_buf = new byte[0];
			long n_samples1;
			double samples_unit_time;

			void Start()
			{
				samples_unit_time = 1.0 / AudioSettings.outputSampleRate;
				lock (f_lock)
				{
					f = new FileStream(outputPath, FileMode.Create);
					WriteDummyHeader(f);
				}
			}

			void OnAudioFilterRead(float[] data, int channels)
			{
				// Time of this buffer's first sample. For example, at 48000 Hz, 96000 samples give
				// 2.0 s; with 60 frames of 1/30 s the limit is also 2.0, so the buffer is dropped.
				double current_time = n_samples1 * samples_unit_time;
				if (current_time >= all_sound_capture.current_video_frame_count * all_sound_capture.video_frame_duration)
				{
					Debug.Log("dropped audio: t = " + current_time + " video=" +
						(all_sound_capture.current_video_frame_count * all_sound_capture.video_frame_duration));
					return;
				}

				int l = ConvertToS16(new ArraySegment<float>(data, 0, data.Length), channels, ref byte_buf);
				// Shares the lock with OnDestroy, which closes and nulls the stream; the null
				// check skips writes after that.
				lock (f_lock)
				{
					if (f != null)
					{
						f.Write(byte_buf, 0, l);
						// Each sample takes two bytes.
						n_samples1 += (l >> 1);
					}
				}
			}

			void OnDestroy()
			{
				lock (f_lock)
				{
					if (f != null)
					{
						// Recovers the output sample rate from its reciprocal.
						WriteRealHeader(f, (int)Math.Round(1.0 / samples_unit_time));
						f.Close();
						f = null;
					}
				}
			}
		}

		public AllSoundCapture(string outputPathPrefix, double video_frame_duration)
		{
			this.video_frame_duration = video_frame_duration;

			/* the game sounds */
			var al0 = UnityEngine.Object.FindObjectOfType<AudioListener>();
			if (al0 != null)
			{
				cpa = al0.GetComponent<CapturePlayedAudio>();
				// Removes any earlier capture component so only one writes for this listener.
				if (cpa != null)
					cpa.DestroyComponent();
				cpa = al0.gameObject.AddComponent<CapturePlayedAudio>();
				cpa.all_sound_capture = this;
				path1 = outputPathPrefix + "-play.wav";
				cpa.outputPath = path1;
			}

			/* the microphone */
			amc = new AudioMicrophoneCapture();
			amc.OnReceiveData = ReceiveMicrophoneData;
			amc.StartCapture();
			path2 = outputPathPrefix + "-mic.wav";
			amc_f = new FileStream(path2, FileMode.Create);
			WriteDummyHeader(amc_f);
		}

		public void Update()
		{
			if (amc != null)
				amc.UpdateSubscribers();
		}

		public void Done(out string path1, out string path2)
		{
			if (amc != null)
			{
				amc.StopCapture();
				amc = null;
			}
			if (cpa != null)
			{
				cpa.DestroyComponent();
				cpa = null;
			}
			if (amc_f != null)
			{
				WriteRealHeader(amc_f, recorded_sample_rate);
				amc_f.Close();
				amc_f = null;
			}

			path1 = this.path1;
			path2 = this.path2;
		}

		void ReceiveMicrophoneData(ArraySegment<float> buffer, int sample_rate)
		{
			double current_time = ((double)n_samples2) / sample_rate;
			if (current_time >= current_video_frame_count * video_frame_duration)
				return;
			if (amc_f != null)
			{
				int bytes = ConvertToS16(buffer, 1, ref byte_buf);
				amc_f.Write(byte_buf, 0, bytes);
				n_samples2 += (bytes >> 1);
				recorded_sample_rate = sample_rate;
			}
		}

		/* convert from float to s16 (taking only the first channel if > 1) */
		static int ConvertToS16(ArraySegment<float> buffer, int channels, ref byte[] byte_buf)
		{
			// Only the first channel of each frame is kept. The buffer grows to 9/4 bytes per
			// frame, leaving slack: 1024 frames need 2048 bytes but get 2304.
			int n = buffer.Count / channels;
			if (byte_buf.Length < n * 2)
				byte_buf = new byte[(n * 9) / 4];
			for (int i = 0; i < n; i++)
			{
				// Clamped to [-1, 1], scaled to 16 bits and stored little-endian, low byte first.
				int x = (int)(Mathf.Clamp(buffer.Array[buffer.Offset + i * channels], -1.0f, 1.0f) * 32767.0f);
				byte_buf[i * 2] = (byte)x;
				byte_buf[i * 2 + 1] = (byte)(x >> 8);
			}
			return n * 2;
		}

		static void WriteDummyHeader(FileStream f)
		{
			byte[] hdr = new byte[WAV_HEADER_SIZE];
			f.Write(hdr, 0, WAV_HEADER_SIZE);
		}

		static void WriteRealHeader(FileStream f, int samples_per_sec)
		{
			f.Seek(0, SeekOrigin.Begin);
			byte[] _tag = new byte[4];

			Write_Tag("RIFF");
			// The RIFF size excludes the 8 bytes of the tag and this field.
			Write_UInt32((uint)(f.Length - 8));
			Write_Tag("WAVE");

			Write_Tag("fmt ");
			Write_UInt32(16);  /* chunk size field: local to the fmt chunk */

			Write_UInt16(1);   /* audio format */
			Write_UInt16(1);   /* n channels */
			Write_UInt32((uint)samples_per_sec);
			Write_UInt32((uint)(samples_per_sec * 2));   /* byte rate */
			Write_UInt16(2);   /* block align */
			Write_UInt16(16);  /* bits per sample */

			Write_Tag("data");
			// The data size is everything written after the 44-byte header.
			Write_UInt32((uint)(f.Length - WAV_HEADER_SIZE));
			Debug.Assert(f.Position == WAV_HEADER_SIZE);

			void Write_Tag(string s)
			{
				for (int i = 0; i < 4; i++)
					_tag[i] = (byte)s[i];
				f.Write(_tag, 0, 4);
			}

			void Write_UInt32(uint value)
			{
				f.Write(BitConverter.GetBytes(value), 0, 4);
			}

			void Write_UInt16(ushort value)
			{
				f.Write(BitConverter.GetBytes(value), 0, 2);
			}
		}
	}
}
