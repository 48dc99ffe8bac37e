/*
 * ScriptableObject asset, created from the editor menu, holding an array of Overlay references
 * used when loading saved files.
 */
using UnityEngine;
using BaroqueUI;

namespace VRSketch4 {

	// compat for saved files

	[CreateAssetMenu(fileName = "BackwardCompat.asset", menuName = "VRSketch/BackwardCompat", order = 999)]
	public class BackwardCompat : ScriptableObject {
		public Overlay[] oldOverlays;
	}
}
