/*
 * Declares ILargeSketchPiece, a sketch piece exposing its material and dumping its visible faces.
 */
using Debug = UnityEngine.Debug;

using HugeSketchInternal;
using UnityEngine;

public partial class HugeSketch
{
    public interface ILargeSketchPiece
    {
        HSMaterial GetHSMaterial();
        void DumpVisibleFaces(System.IO.BinaryWriter bw);
    }
}
