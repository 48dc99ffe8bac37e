using System.Collections.Generic;

namespace VRSketch4.DynComp
{
    /* A group with dynamic-component attributes: its cells by normalized attribute name. */
    public class DynComponent
    {
        public GroupGeometry ggeom;
        public string name;
        public double lengthunit;
        public Dictionary<string, Cell> variables = new Dictionary<string, Cell>();
    }
}
