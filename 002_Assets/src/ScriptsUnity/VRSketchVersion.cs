/*
 * On start, writes a fixed version string into the Text component on this same object.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4
{
    public class VRSketchVersion : MonoBehaviour
    {
        void Start()
		{
            GetComponent<Text>().text = "19.0.0";
		}
    }
}
