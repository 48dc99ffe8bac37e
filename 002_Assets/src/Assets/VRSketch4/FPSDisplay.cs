/*
 * Shows how many frames ran in each second of unscaled time, both in a UI text and in the static
 * current_fps.
 */
using UnityEngine;

namespace VRSketch4
{
	public class FPSDisplay : MonoBehaviour
	{
		public UnityEngine.UI.Text text;
		BaroqueUI.Timed.Time next_time;
		int ticks;
		public static string current_fps = "";

		void Update()
		{
			var current_time = BaroqueUI.Timed.unscaledTime;
			if (current_time >= next_time)
			{
				// A count of one or less shows "---".
				string txt = ticks <= 1 ? "---" : ticks.ToString();
				text.text = txt + " FPS";
				current_fps = txt;
				ticks = 0;
				next_time += 1f;
				// After a stall, jumps to the present rather than showing several short catch-up
				// seconds.
				if (next_time < current_time)
					next_time = current_time;
			}
			ticks += 1;
		}
	}
}
