using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Tests
{
    //--A temp folder with img/x.png (a red square) and page/, beside it
    public class TestPage
    {
        /// <summary>
        /// A GUID with no dashes names the folder, which keeps instances from sharing files.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        public static readonly Color Red = Color.FromArgb(255, 0, 0);

        public TestPage()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "img"));
            Directory.CreateDirectory(Path.Combine(Folder, "page"));
            using (Bitmap square = new Bitmap(40, 30))
            {
                using (Graphics g = Graphics.FromImage(square))
                    g.Clear(Red);
                square.Save(Path.Combine(Folder, "img", "x.png"), ImageFormat.Png);
            }
        }

        //--Writes the page and gives its file:// URL
        public string Write(string relativePath, string html)
        {
            string path = Path.Combine(Folder, relativePath);
            File.WriteAllText(path, html);
            return new Uri(path).AbsoluteUri;
        }

        /// <summary>
        /// Unlike Write, this returns the URL without creating any file.
        /// </summary>
        public string Url(string relativePath)
        {
            return new Uri(Path.Combine(Folder, relativePath)).AbsoluteUri;
        }

        public static bool Shows(Bitmap shot, Color colour)
        {
            // Checks every pixel until one matches, comparing ARGB values so alpha must match as
            // well; a single exact red pixel is enough.
            for (int x = 0; x < shot.Width; x++)
                for (int y = 0; y < shot.Height; y++)
                    if (shot.GetPixel(x, y).ToArgb() == colour.ToArgb())
                        return true;
            return false;
        }
    }
}
