using System.Collections;
using System.Collections.Generic;

namespace VRSketch4.Dialog
{
    /* Where the materials dialog finds the SketchUp material libraries (.skm files): in local directories
     * (LocalFilesSkmReader) or through the desktop side (RemoteSkmReader). */
    public interface ISkmReader
    {
        /* a coroutine: done once the directory names are known */
        IEnumerable LoadAndWaitDirectoryNames();
        /// <summary>
        /// Names are in page order; their positions are the indices GetSkmFiles expects.
        /// </summary>
        IEnumerable<string> GetSkmDirNames();
        /// <summary>
        /// dirindex is zero-based in the order of GetSkmDirNames.
        /// </summary>
        List<string> GetSkmFiles(int dirindex);
        /* loads the thumbnails of 'pending' in the background */
        void TriggerLoadThumbnails(List<MaterialSkmContent.PendingLoading> pending);
    }
}
