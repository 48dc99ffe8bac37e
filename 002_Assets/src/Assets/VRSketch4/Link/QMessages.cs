using System;

namespace VRSketch4
{
    /* The Q* messages that a desktop plug-in sends (the Rhino plug-in's Serializer builds them), one small
     * QCommand subclass each: its 'cmd' and the fields that NetworkConn.ProcessIncomingLocalCommand reads for it.
     * A message that carries a raw block is sent with it: EncodePacket(message, rawdata) sets 'rawlength'. */

    /* The identity 4x4 matrix, for the edit and axes transforms that a plug-in without groups or axes sends. */
    static class QIdentity
    {
        public static double[] Matrix() => new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
    }

    /* A message followed by a raw block of entities. */
    public class QCommandWithRawlength : QCommand
    {
    }

    /* Starts a new model: 'v' = { number of component definitions to expect }, 'transform' = the model's bounding
     * box (min and max corners, inches), 'id' = the sender's version id. */
    public class QClearModel : QCommand
    {
        /* Version ids from -10000 to -19999 are those of plug-ins that are not the SketchUp extension:
         * NetworkConn accepts them without its version check. */
        public const int PLUGIN_VERSION_ID = -10000;

        public QClearModel(int num_cdefs, double[] bounding_box)
        {
            cmd = "clearmodel";
            id = PLUGIN_VERSION_ID;
            v = new double[] { num_cdefs };
            transform = bounding_box;
        }
    }

    /* The internal names of all the materials; the faces refer to them by index. */
    public class QMaterials : QCommand
    {
        public QMaterials(string[] names)
        {
            cmd = "materials";
            this.names = names;
            transform = QIdentity.Matrix();
        }
    }

    /* One material: 'name' is its internal name (from QMaterials), 'material_def' its display name and colour,
     * and its texture size once SetTextured() was called. */
    public class QMatDefinition : QCommand
    {
        public QMatDefinition(string id, string name, uint color, float alpha)
        {
            cmd = "material";
            this.name = id;
            material_def = new QMaterialDef { display_name = name, color = color, alpha = alpha };
        }
    }

    /* The pixels of a textured material's texture, in the raw block: 'id_list' = { width, height, padding bytes
     * per row }, 4 bytes a pixel (B, G, R, A), top row first. */
    public class QTexture : QCommandWithRawlength
    {
        public QTexture(string name, int width, int height)
        {
            cmd = "texture";
            this.name = name;
            id_list = new int[] { width, height, 0 };
        }
    }

    /* Starts sending the component definitions 'id_list' (0 is the model itself). */
    public class QStartUpdate : QCommand
    {
        public QStartUpdate(int[] id_list)
        {
            cmd = "start_update";
            this.id_list = id_list;
            transform = QIdentity.Matrix();
        }
    }

    /* The entities of component definition 'id' in the raw block, replacing what it had; 'transform' = its
     * bounding box (min and max corners, inches). */
    public class QSetEntities : QCommandWithRawlength
    {
        public QSetEntities(int id, double[] bounding_box)
        {
            cmd = "setentities";
            this.id = id;
            transform = bounding_box;
        }
    }

    /* More entities of component definition 'id', added to those it has. */
    public class QAddEntities : QCommandWithRawlength
    {
        public QAddEntities(int id, double[] bounding_box)
        {
            cmd = "addentities";
            this.id = id;
            transform = bounding_box;
        }
    }

    /* All the component definitions are sent; 'v' = { number of textures still to come }. */
    public class QModelComplete : QCommand
    {
        public QModelComplete(int num_textures)
        {
            cmd = "modelcomplete";
            v = new double[] { num_textures };
        }
    }

    /* The "allowed_actions" setting (Model.AA_*): a plug-in that reads no edits back allows teleporting,
     * moving/rotating the model and the toolbox, and makes the model read-only (no edit reaches the desktop). */
    public class QSetConfig : QCommand
    {
        public QSetConfig()
        {
            cmd = "setconfig";
            name = "allowed_actions";
            v = new double[14];
            v[0] = 1;     /* AA_TELEPORTING */
            v[1] = 1;     /* AA_MOVE_ROTATE */
            v[2] = 1;     /* AA_EDITING: the toolbox */
            v[13] = 1;    /* AA_READONLY */
        }
    }

    /* All the textures are sent. */
    public class QTexturesComplete : QCommand
    {
        public QTexturesComplete()
        {
            cmd = "texturescomplete";
        }
    }
}
