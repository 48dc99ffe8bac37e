using System;
using System.IO;
using StbImageSharp;


namespace VRSketch4
{
    public static partial class MessageBox
    {
        /* What the file dialogs show for a file or folder: its display name and, for an image, a
         * small icon (ARGB32 pixels, bottom row first, as Texture2D.LoadRawTextureData wants them).
         * Reading the image is slow: build these in a background thread. */
        public class FileInfo
        {
            const int ICON_SIZE = 96;

            public readonly string display_name;
            public readonly int icon_width, icon_height;
            public readonly byte[] icon_argb32;

            public FileInfo(string path, bool is_current_directory, bool is_image)
            {
                string name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                display_name = string.IsNullOrEmpty(name) ? path : name;     // a drive or root: its path
                if (!is_image)
                    return;

                ImageResult image;
                using (var stream = File.OpenRead(path))
                    image = ImageResult.FromStream(stream, ColorComponents.RedGreenBlueAlpha);

                float scale = Math.Min(1f, (float)ICON_SIZE / Math.Max(image.Width, image.Height));
                icon_width = Math.Max(1, (int)(image.Width * scale));
                icon_height = Math.Max(1, (int)(image.Height * scale));
                icon_argb32 = new byte[icon_width * icon_height * 4];
                for (int y = 0; y < icon_height; y++)
                {
                    int src_y = Math.Min(image.Height - 1, (int)((icon_height - 1 - y) / scale));
                    for (int x = 0; x < icon_width; x++)
                    {
                        int src = (src_y * image.Width + Math.Min(image.Width - 1, (int)(x / scale))) * 4;
                        int dst = (y * icon_width + x) * 4;
                        icon_argb32[dst + 0] = image.Data[src + 3];
                        icon_argb32[dst + 1] = image.Data[src + 0];
                        icon_argb32[dst + 2] = image.Data[src + 1];
                        icon_argb32[dst + 3] = image.Data[src + 2];
                    }
                }
            }
        }
    }
}
