namespace VRSketch4.DynComp
{
    /* One attribute of a dynamic component, with its current value. */
    public class Cell
    {
        public DynComponent component;
        public string name;
        public DoubleOrString value;
    }
}
