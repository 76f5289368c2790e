using System;
using System.Windows.Forms;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;
using System.IO;
using System.Text;

namespace HTMLShot
{
/// <summary>
/// Every overload swallows exceptions. Bitmap overloads return null on failure, and stream
/// overloads return without signalling anything.
/// </summary>
public static class HTMLShot
{
    /// <summary>
    /// Get screenshot for a webpage.
    /// The page height could be determined from its content.
    /// </summary>
    public static Bitmap GetHTMLShot(string fullUrl)
    {
        try
        {
            ScreenShot image = new ScreenShot(new ScreenShotParameters() { FullUrl = ValidateURL(fullUrl) });
            return image.HTMLImage;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Get screenshot for a webpage specifing the screenshot's width and height.
    /// </summary>
    public static Bitmap GetHTMLShot(string fullUrl, int? imageWidth, int? imageHeight)
    {
        try
        {
            ScreenShot image = new ScreenShot(new ScreenShotParameters() { FullUrl = ValidateURL(fullUrl), HTMLString = "", Width = imageWidth, Height = imageHeight });
            return image.HTMLImage;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Get screenshot for a webpage.
    /// The page height could be determined from its content.
    /// </summary>
    public static void GetHTMLShot(string fullUrl, Stream streamHolder)
    {
        try
        {
            ScreenShot image = new ScreenShot(new ScreenShotParameters() { FullUrl = ValidateURL(fullUrl), StreamHolder = streamHolder, BitmapFormat = ImageFormat.Bmp, HTMLString = "" });
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Get screenshot for a webpage specifying the image bitmap format.
    /// The page height could be determined from its content.
    /// </summary>
    public static void GetHTMLShot(string fullUrl, Stream streamHolder, ImageFormat imageFormat)
    {
        try
        {
            ScreenShot image = new ScreenShot(new ScreenShotParameters() { FullUrl = ValidateURL(fullUrl), StreamHolder = streamHolder, BitmapFormat = imageFormat, HTMLString = "" });
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Get screenshot for a webpage specifing the screenshot's width and height.
    /// </summary>
    public static void GetHTMLShot(string fullUrl, Stream streamHolder, int? imageWidth, int? imageHeight)
    {
        try
        {
            ScreenShot image = new ScreenShot(new ScreenShotParameters() { FullUrl = ValidateURL(fullUrl), StreamHolder = streamHolder, BitmapFormat = ImageFormat.Bmp, Width = imageWidth, Height = imageHeight, HTMLString = "" });
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Get screenshot for a webpage specifying the screenshot's image bitmap format and width and height.
    /// </summary>
    public static void GetHTMLShot(string fullUrl, Stream streamHolder, ImageFormat imageFormat, int? imageWidth, int? imageHeight)
    {
        try
        {
            ScreenShot image = new ScreenShot(new ScreenShotParameters() { FullUrl = ValidateURL(fullUrl), StreamHolder = streamHolder, BitmapFormat = imageFormat, Width = imageWidth, Height = imageHeight, HTMLString = "" });
        }
        catch (Exception) { }
    }

    /// OVER HTML STRING.

    /// <summary>
    /// Get screenshot for an htm string specifying the url to resolve relative references.
    /// </summary>
    public static Bitmap GetHTMLShot(string fullUrl, string htmlString)
    {
        try
        {
            ScreenShot image = new ScreenShot(new ScreenShotParameters() { FullUrl = ValidateURL(fullUrl), HTMLString = htmlString });
            return image.HTMLImage;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Get screenshot for an htm string specifying the url to resolve relative references and the screenshot's width and height.
    /// </summary>
    public static Bitmap GetHTMLShot(string fullUrl, string htmlString, int? imageWidth, int? imageHeight)
    {
        try
        {
            ScreenShot image = new ScreenShot(new ScreenShotParameters() { FullUrl = ValidateURL(fullUrl), HTMLString = htmlString, Width = imageWidth, Height = imageHeight });
            return image.HTMLImage;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Get screenshot for an htm string specifying the url to resolve relative references.
    /// </summary>
    public static void GetHTMLShot(string fullUrl, string htmlString, Stream streamHolder)
    {
        try
        {
            ScreenShot image = new ScreenShot(new ScreenShotParameters() { FullUrl = ValidateURL(fullUrl), HTMLString = htmlString, StreamHolder = streamHolder, BitmapFormat = ImageFormat.Bmp });
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Get screenshot for an htm string specifying the url to resolve relative references and the screenshot's width and height.
    /// </summary>
    public static void GetHTMLShot(string fullUrl, string htmlString, Stream streamHolder, int? imageWidth, int? imageHeight)
    {
        try
        {
            ScreenShot image = new ScreenShot(new ScreenShotParameters() { FullUrl = ValidateURL(fullUrl), HTMLString = htmlString, StreamHolder = streamHolder, BitmapFormat = ImageFormat.Bmp, Width = imageWidth, Height = imageHeight });
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Get screenshot for an htm string specifying the url to resolve relative references and the screenshot's image bitmap format.
    /// </summary>
    public static void GetHTMLShot(string fullUrl, string htmlString, Stream streamHolder, ImageFormat imageFormat)
    {
        try
        {
            ScreenShot image = new ScreenShot(new ScreenShotParameters() { FullUrl = ValidateURL(fullUrl), HTMLString = htmlString, StreamHolder = streamHolder, BitmapFormat = imageFormat });
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Get screenshot for an htm string specifying the url to resolve relative references, 
    /// the screenshot's width and height and the image bitmap format.
    /// </summary>
    public static void GetHTMLShot(string fullUrl, string htmlString, Stream streamHolder, ImageFormat imageFormat, int? imageWidth, int? imageHeight)
    {
        try
        {
            ScreenShot image = new ScreenShot(new ScreenShotParameters() { FullUrl = ValidateURL(fullUrl), HTMLString = htmlString, StreamHolder = streamHolder, BitmapFormat = imageFormat, Width = imageWidth, Height = imageHeight });
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Get screenshot for an htm string specifying the url to resolve relative references.
    /// </summary>
    public static Bitmap GetHTMLShot(string fullUrl, byte[] htmlStringByteEncoded)
    {
        try
        {
            ScreenShot image = new ScreenShot(new ScreenShotParameters() { HTMLString = DeserializeHTMLStringEncoded(htmlStringByteEncoded), FullUrl = ValidateURL(fullUrl) });
            return image.HTMLImage;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Get screenshot for an htm string specifying the url to resolve relative references and the screenshot's width and height.
    /// </summary>
    public static Bitmap GetHTMLShot(string fullUrl, byte[] htmlStringByteEncoded, int? imageWidth, int? imageHeight)
    {
        try
        {
            ScreenShot image = new ScreenShot(new ScreenShotParameters() { HTMLString = DeserializeHTMLStringEncoded(htmlStringByteEncoded), FullUrl = ValidateURL(fullUrl), Width = imageWidth, Height = imageHeight });
            return image.HTMLImage;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Get screenshot for an htm string specifying the url to resolve relative references.
    /// </summary>
    public static void GetHTMLShot(string fullUrl, byte[] htmlStringByteEncoded, Stream streamHolder)
    {
        try
        {
            ScreenShot image = new ScreenShot(new ScreenShotParameters() { HTMLString = DeserializeHTMLStringEncoded(htmlStringByteEncoded), FullUrl = ValidateURL(fullUrl), StreamHolder = streamHolder, BitmapFormat = ImageFormat.Bmp });
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Get screenshot for an htm string specifying the url to resolve relative references and the screenshot's width and height.
    /// </summary>
    public static void GetHTMLShot(string fullUrl, byte[] htmlStringByteEncoded, Stream streamHolder, int? imageWidth, int? imageHeight)
    {
        try
        {
            ScreenShot image = new ScreenShot(new ScreenShotParameters() { HTMLString = DeserializeHTMLStringEncoded(htmlStringByteEncoded), FullUrl = ValidateURL(fullUrl), StreamHolder = streamHolder, BitmapFormat = ImageFormat.Bmp, Width = imageWidth, Height = imageHeight });
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Get screenshot for an htm string specifying the url to resolve relative references and the screenshot's image bitmap format.
    /// </summary>
    public static void GetHTMLShot(string fullUrl, byte[] htmlStringByteEncoded, Stream streamHolder, ImageFormat imageFormat)
    {
        try
        {
            ScreenShot image = new ScreenShot(new ScreenShotParameters() { HTMLString = DeserializeHTMLStringEncoded(htmlStringByteEncoded), FullUrl = ValidateURL(fullUrl), StreamHolder = streamHolder, BitmapFormat = imageFormat });
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Get screenshot for an htm string specifying the url to resolve relative references, 
    /// the screenshot's width and height and the image bitmap format.
    /// </summary>
    public static void GetHTMLShot(string fullUrl, byte[] htmlStringByteEncoded, Stream streamHolder, ImageFormat imageFormat, int? imageWidth, int? imageHeight)
    {
        try
        {
            ScreenShot image = new ScreenShot(new ScreenShotParameters() { HTMLString = DeserializeHTMLStringEncoded(htmlStringByteEncoded), FullUrl = ValidateURL(fullUrl), StreamHolder = streamHolder, BitmapFormat = imageFormat, Width = imageWidth, Height = imageHeight });
        }
        catch (Exception) { }
    }

    #region Private Methods

    /// <summary>
    /// Given a string check if it is a valid url.
    /// </summary>
    private static Uri ValidateURL(string url)
    {
        try
        {
            // A malformed or relative url yields null. In URL mode rendering then stops where
            // FullUrl is read. In HTML-string mode only the reference rewriting in
            // FormatHTMLString is skipped.
            Uri u = new Uri(url);
            return u;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Read a string out of a binary serialized array of bytes.
    /// </summary>
    private static string DeserializeHTMLStringEncoded(byte[] htmlStringByteEncoded)
    {
        try
        {
            // A null array throws here and is caught, returning null. The UTF-8 reader makes
            // ReadString decode a 7-bit-encoded length followed by UTF-8 bytes.
            MemoryStream MemStream = new MemoryStream();
            MemStream.Write(htmlStringByteEncoded, 0, htmlStringByteEncoded.Length);
            MemStream.Seek(0, SeekOrigin.Begin);
            BinaryReader aBinaryReader = new BinaryReader(MemStream, Encoding.UTF8);
            // Serialization header record: record type, root id, header id, major and minor version.
            if (aBinaryReader.ReadByte() != 0) { return null; }
            // Four Int32 values: root id, header id, major and minor version.
            aBinaryReader.ReadBytes(16);
            // String record: record type, object id, length-prefixed UTF-8 string.
            if (aBinaryReader.ReadByte() != 6) { return null; }
            // The object id is not needed.
            aBinaryReader.ReadInt32();
            return aBinaryReader.ReadString();
        }
        catch (Exception) { return null; }
    }

    #endregion Private Methods

    #region ScreenShot

    /// <summary>
    /// Class to generate the screenshot of a webpage.
    /// </summary>
    private class ScreenShot
    {
        private string TempFilePath;
        private ScreenShotParameters Parameters;

        public Bitmap HTMLImage;

        public ScreenShot()
        { }

        public ScreenShot(ScreenShotParameters scp)
        {
            // GetTempFileName creates an empty .tmp file, but the page is written under the .html
            // name, so the .tmp file is deleted once rendering ends.
            this.TempFilePath = Path.ChangeExtension(Path.GetTempFileName(), "html");
            this.Parameters = scp;
            this.StartSTAThread();
        }

        /// <summary>
        /// For the screenshot generation and for the browser incorporation we need a single-threaded-apartment.
        /// </summary>
        private void StartSTAThread()
        {
            try
            {
                ThreadStart oThread = new ThreadStart(this.GenerateScreenshot);
                Thread staThread = new Thread(oThread);
                staThread.SetApartmentState(ApartmentState.STA);
                staThread.Start();
                // The calling thread stays here until the render thread ends. The constructor
                // therefore returns only after HTMLImage and the stream output are final.
                while (staThread.IsAlive)
                {
                    Thread.Sleep(25);
                }
                // Removes the .tmp file that GetTempFileName created. The .html file is deleted by
                // the render thread.
                File.Delete(Path.ChangeExtension(this.TempFilePath, "tmp"));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Render a Bitmap image of a page (given an url) and write it to the stream holder.
        /// </summary>
        private void GenerateScreenshot()
        {
            string DocumentGoTo;
            try
            {
                // Null or empty HTMLString selects URL mode. The URL-only overloads pass "", and a
                // failed byte decode yields null, which also falls back to loading FullUrl.
                if ((Parameters.HTMLString != "") && (Parameters.HTMLString != null))
                {
                    this.BuildHTMLFile();
                    DocumentGoTo = this.TempFilePath;
                }
                else
                {
                    DocumentGoTo = this.Parameters.FullUrl.AbsoluteUri;
                }
                WebBrowser browser = new WebBrowser();
                // Scrollbars would otherwise be drawn into the captured image.
                browser.ScrollBarsEnabled = false;
                // Script error dialogs are suppressed so none can stall the wait loop.
                browser.ScriptErrorsSuppressed = true;
                browser.Navigate(DocumentGoTo);
                // ReadyState only advances while this STA thread pumps messages. Without DoEvents
                // the loop never ends.
                while (browser.ReadyState != WebBrowserReadyState.Complete)
                {
                    // Application messages handling - do not freeze the 
                    // processing thread and the window message loop. 
                    Application.DoEvents();
                }
                // The document is already loaded, so the temp file can go. In URL mode
                // DocumentGoTo is not a file path, and the local catch keeps the failed delete
                // from aborting the capture.
                try { File.Delete(DocumentGoTo); }
                catch (Exception ex) { }
                // A null or 0 size means "fit the content", measured after loading at the
                // control's default size. A body 1000 px wide gives 1020, and a body 3000 px tall
                // gives height 3050.
                browser.Width = (this.Parameters.Width == null || this.Parameters.Width == 0) ? browser.Document.Body.ScrollRectangle.Width + 20 : (int)Parameters.Width;
                browser.Height = (this.Parameters.Height == null || this.Parameters.Height == 0) ? browser.Document.Body.ScrollRectangle.Height + 50 : (int)Parameters.Height;
                this.HTMLImage = new Bitmap(browser.Width, browser.Height);
                browser.DrawToBitmap(this.HTMLImage, new Rectangle(0, 0, browser.Width, browser.Height));
                browser.Dispose();
                // The capture is copied and encoded into BitmapFormat in memory. WriteTo then
                // writes the whole buffer at the caller's current stream position.
                MemoryStream MEM = new MemoryStream();
                Bitmap MBMP = new Bitmap(this.HTMLImage);
                MBMP.Save(MEM, this.Parameters.BitmapFormat);
                MEM.WriteTo(Parameters.StreamHolder);
                this.HTMLImage.Dispose();
                MBMP.Dispose();
            }
            catch (Exception ex) { }
        }

        private void BuildHTMLFile()
        {
            TextWriter tw = new StreamWriter(this.TempFilePath);
            // References are rewritten before the text is written, so the browser loads the
            // rewritten form.
            this.FormatHTMLString();
            tw.Write(this.Parameters.HTMLString);
            tw.Close();
        }

        #region Format HTML string.

        /// <summary>
        /// Build valid urls for images and links.
        /// </summary>
        private void FormatHTMLString()
        {
            try
            {
                // CleanUp the htmlstring
                this.Parameters.HTMLString = this.Parameters.HTMLString.Replace("←", "<");
                this.Parameters.HTMLString = this.Parameters.HTMLString.Replace("→", ">");

                // Starts at 1 and returns one more than the longest run of "../" found. A deepest
                // run of three gives 4, and no "../" gives 1, so the loop below always runs at
                // least once.
                int upDepth = this.GetRelativePathDepth("../", 1);
                string[] splitedUrlReferer = Parameters.FullUrl.AbsoluteUri.Split(new string[1] { "/" }, System.StringSplitOptions.None);
                for (int i = 1; i <= upDepth; i++)
                {
                    string p = @"(\.\.[/]{1,}){1," + i + @"}(([a-zA-Z0-9-_]{1,}[/]{1,}){1,}[a-zA-Z0-9-_]{1,}\.[a-zA-Z0-9-_]{1,})";
                    // Only this detection pattern requires a leading quote. The replacement uses
                    // p, so it rewrites matches anywhere in the string.
                    string pg = @"['|\""]" + p;
                    if (Regex.Matches(Parameters.HTMLString, pg, RegexOptions.IgnoreCase).Count > 0)
                    {
                        string appPath = this.BuildApplicationPath(splitedUrlReferer, i + 1);
                        Parameters.HTMLString = Regex.Replace(Parameters.HTMLString, p, appPath + "$2", RegexOptions.Multiline);
                    }
                }
                Parameters.HTMLString = Regex.Replace(Parameters.HTMLString, @"(['|\""])(([/]{1,}([a-zA-Z0-9-_]{1,})){1,}[a-zA-Z0-9-_]{1,}\.[a-zA-Z0-9-_]{1,})", "$1" + splitedUrlReferer[0] + "//" + splitedUrlReferer[2] + "$2", RegexOptions.Multiline);
                Parameters.HTMLString = Regex.Replace(Parameters.HTMLString, @"(['|\""])(file:///)([^:]{1,}:[/]{1,})(([\w\d_-]{1,}([/]{1,})){1,})(" + splitedUrlReferer[3] + @"[/]{1,})((([\w\d_-]{1,}([/]{1,})){1,})([\w\d_-]{1,}\.[\w\d_-]{1,}))", "$1" + splitedUrlReferer[0] + "//" + splitedUrlReferer[2] + "/$7$8", RegexOptions.Multiline);
                string fileNamePattern = @"[^\^\*""/\\\[\]:;\|=]{1,}";
                // Matches a quoted file name with an extension, bare or after folders. The
                // lookahead keeps the XHTML doctype identifier from being rewritten. Names
                // containing ':' right after the quote do not match, so absolute references
                // produced by the earlier replacements are not prefixed again.
                string imgPath = @"(['|\""])(((" + fileNamePattern + @")\." + fileNamePattern + ")|(((?!-//W3C//DTD XHTML 1.0)(" + fileNamePattern + @"[/]{1,})){1,}" + fileNamePattern + @"\." + fileNamePattern + "))";
                try
                {
                    // When the page URL ends in "/", the last split segment is empty and
                    // String.Replace throws ArgumentException for an empty old value; the fallback
                    // then uses the full URL, which already ends in "/" and so is the page's
                    // folder.
                    Parameters.HTMLString = Regex.Replace(Parameters.HTMLString, imgPath, "$1" + Parameters.FullUrl.AbsoluteUri.Replace(splitedUrlReferer[splitedUrlReferer.Length - 1], "") + "$2", RegexOptions.Multiline);
                }
                catch (ArgumentException)
                {
                    Parameters.HTMLString = Regex.Replace(Parameters.HTMLString, imgPath, "$1" + Parameters.FullUrl.AbsoluteUri + "$2", RegexOptions.Multiline);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Given an reference like ../page.htm count repetitions of ../ inline string
        /// ../../../page.htm => return 3.
        /// </summary>        
        private int GetRelativePathDepth(string pattern, int count)
        {
            try
            {
                // Each level tests one more "../". A null HTMLString lands in the catch and counts
                // as depth 1.
                if (Parameters.HTMLString.Contains(pattern))
                {
                    count++;
                    pattern += "../";
                    count = this.GetRelativePathDepth(pattern, count);
                }
                return count;
            }
            catch (Exception) { return 1; }
        }

        /// <summary>
        /// Given a url and the depth return the href string.
        /// </summary>
        private string BuildApplicationPath(string[] splitedUrlReferer, int depth)
        {
            string path = "";
            try
            {
                // A depth equal to or larger than the segment count yields an empty string.
                for (int i = 0; i < (splitedUrlReferer.Length - depth); i++)
                {
                    path += splitedUrlReferer[i] + "/";
                }
            }
            catch (Exception) { }
            return path;
        }
        #endregion Format HTML string.
    }

    /// <summary>
    /// This structure represent the contract for building an instance of a 
    /// ScreenShot class. 
    /// </summary>
    private struct ScreenShotParameters
    {
        public string HTMLString;
        /// <summary>
        /// An Uri, used to resolve relative references.
        /// </summary>
        public Uri FullUrl;
        /// <summary>
        /// A .Net stream, could be a FileStream, a NetworkStream, a MemoryStream...
        /// </summary>
        public Stream StreamHolder;
        /// <summary>
        /// The image bitmap format of the generated screenshot.
        /// </summary>
        public ImageFormat BitmapFormat;
        /// <summary>
        /// The image width.
        /// </summary>
        public int? Width;
        /// <summary>
        /// The image height.
        /// </summary>
        public int? Height;
    }
    #endregion ScreenShot
}
}
