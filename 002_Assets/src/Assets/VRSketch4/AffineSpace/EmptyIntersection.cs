using System;

namespace VRSketch4.AffineSpace
{
	// Thrown when two affine subspaces don't meet (e.g. parallel planes).
	public class EmptyIntersection : Exception
	{
		public EmptyIntersection() : base("empty intersection") { }
	}
}
