using System;

namespace VRSketch4
{
    /* The dynamic-component attributes of one group instance of a "setentities"/"addentities"
     * command: 'id' is the group's entity id in the raw block, 'attrs' its attributes. */
    [Serializable]
    public class QDynComp
    {
        public int id;
        public string[] attrs;
    }
}
