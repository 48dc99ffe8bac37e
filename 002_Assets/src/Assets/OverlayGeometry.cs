namespace VRSketch4
{
    /* A piece of another player's geometry shown as a ghost (NetworkConn.o_geometry): a mesh
     * overlay, read like O_Mesh, that SerializeVRTools keeps frozen in its list under the tag
     * that follows it, until that tag is unfrozen.
     */
    public class O_Geometry : O_Mesh
    {
    }
}
