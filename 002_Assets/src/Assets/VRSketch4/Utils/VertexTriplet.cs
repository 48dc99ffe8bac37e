namespace VRSketch4
{
	// Three consecutive vertices of a face loop: v2 is the middle vertex.
	public struct VertexTriplet
	{
		public Vector3d v1, v2, v3;
	}
}
