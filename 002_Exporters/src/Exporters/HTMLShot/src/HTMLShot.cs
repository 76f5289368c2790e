#region namespaces...
using System;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections.Generic;
#endregion
namespace HTMLShot
{
    public class HTMLShot : IExporter
    {
        #region dataMembers...
        /// <summary>
        /// Path of the .html temp file; it is the .tmp name returned by GetTempFileName with its
        /// extension swapped.
        /// </summary>
        private string TempFilePath;

        private HTMLShotParameters Parameters;
        
        /// <summary>
        /// Set by the worker thread and read by DrawFile only after that thread has ended.
        /// </summary>
        public Bitmap HTMLImage;
        
        /// <summary>
        /// Carries an exception message from the worker thread back to the constructing thread;
        /// empty means success.
        /// </summary>
        private string MsLog;

        /// <summary>
        /// URL must be an absolute URI even when HTMLString is given, because it is the base for
        /// rewriting resource paths.
        /// </summary>
        public struct HTMLShotParameters {
            public string HTMLString;
            public string URL;
            public Uri FullUrl;
            public int? Width;
            public int? Height;
        }

        #endregion

        #region constructors...
        
        /// <summary>
        /// Only initialises MsLog and takes no screenshot; DrawFile is the entry point for an
        /// instance built this way.
        /// </summary>
        public HTMLShot()
        {
            MsLog = "";
        }
        
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="htmlShotParams">Parameters with the absolute url or the html to create the screenshot</param> 
        public HTMLShot(HTMLShotParameters htmlShotParams)
        {
            try
            {
                // GetTempFileName creates an empty .tmp file on disk, which StartSTAThread deletes
                // once the worker finishes.
                TempFilePath = Path.ChangeExtension(Path.GetTempFileName(), "html");
                Parameters = htmlShotParams;
                // Throws before any thread starts if URL is null or not absolute.
                Parameters.FullUrl = ValidateURL(Parameters.URL);
                MsLog = "";
                // Blocks until the screenshot is done, so HTMLImage is ready when the constructor
                // returns.
                StartSTAThread();
            }
            catch (Exception ex) { throw ex; }
        }

        #endregion

        #region theSTAThread..

        private void StartSTAThread()
        {
            try
            {
                //The webbrowser object need a thread in STA mode.
                ThreadStart threadStart = new ThreadStart(GenerateScreenshot);
                Thread SSThread = new Thread(threadStart);
                SSThread.SetApartmentState(ApartmentState.STA);
                SSThread.Start();

                //waiting for finish this operation in the temprary thread
                while (SSThread.IsAlive)
                    Thread.Sleep(25);
                // Removes the empty .tmp file left by GetTempFileName; any failure is ignored.
                try { File.Delete(Path.ChangeExtension(TempFilePath, "tmp")); }
                catch { }

                // Exceptions thrown on the worker thread do not reach this thread, so the saved
                // message is rethrown here instead.
                if (MsLog != "")
                    throw new Exception(MsLog);
            }
            catch (Exception ex) { throw ex; }
        }

        #endregion

        #region ScreenShotLogic..
        private void GenerateScreenshot()
        {
            try
            {
                string tempUri;
                WebBrowser WBScreenShot;

                // A non-empty HTMLString takes precedence over the URL.
                if (Parameters.HTMLString != "" && Parameters.HTMLString != null)
                {
                    BuildHTMLFile();
                    tempUri = TempFilePath;
                }
                else
                {
                    tempUri = Parameters.FullUrl.AbsoluteUri;
                }

                WBScreenShot = new WebBrowser();
                //do not show scroll bars
                WBScreenShot.ScrollBarsEnabled = false;
                //suppress script errors
                WBScreenShot.ScriptErrorsSuppressed = true;
                //assign the url
                WBScreenShot.Navigate(tempUri);

                //wait till the all page is loaded
                while (WBScreenShot.ReadyState != WebBrowserReadyState.Complete)
                    Application.DoEvents();

                // For a web address, tempUri is not a file path, and the empty catch absorbs the
                // failed delete.
                try { File.Delete(tempUri); }
                catch { }


                // Null or 0 means auto-size: a body scroll width of 800 gives a width of 820; the
                // height likewise adds 50.
                WBScreenShot.Width = (Parameters.Width == 0 || Parameters.Width == null) ? WBScreenShot.Document.Body.ScrollRectangle.Width + 20 : Parameters.Width.Value;
                WBScreenShot.Height = (Parameters.Height == 0 || Parameters.Height == null) ? WBScreenShot.Document.Body.ScrollRectangle.Height + 50 : Parameters.Height.Value;

                HTMLImage = new Bitmap(WBScreenShot.Width, WBScreenShot.Height);

                WBScreenShot.DrawToBitmap(HTMLImage,
                                            new Rectangle(0, 0,
                                                            WBScreenShot.Width,
                                                            WBScreenShot.Height));

                WBScreenShot.Dispose();
            }
            catch (Exception ex)
            {
                // Only the message is kept and rethrown by StartSTAThread; the stack trace is
                // lost.
                MsLog = ex.Message;
            }
        }
        #endregion

        #region WebBrowserHelp...

        private void BuildHTMLFile()
        {
            try
            {
                TextWriter tw = new StreamWriter(TempFilePath);
                // Runs after the file is opened but before writing, so the rewritten string is
                // what gets saved.
                FormatHTMLString();
                tw.Write(Parameters.HTMLString);
                tw.Close();
            }
            catch (Exception ex)
            {
                throw new Exception("Problems building the html file to navigate.\r\nError: " + ex.Message);
            }
        }

        private void FormatHTMLString()
        {
            try
            {
                Parameters.HTMLString = Parameters.HTMLString.Replace("←", "<");
                Parameters.HTMLString = Parameters.HTMLString.Replace("→", ">");

                #region resourcesRelativePath
                // Returns 1 plus the longest run of "../" found: HTML containing "../../" but not
                // "../../../" gives 3.
                int relativeDepth = GetRelativePathDepth("../", 1);
                string[] spliteUrl = Parameters.FullUrl.AbsoluteUri.Split(new string[] { "/" }, StringSplitOptions.None);

                for (int i = 1; i <= relativeDepth; i++)
                {
                    // Matches a quote, exactly i "../" steps (fewer would leave a "." where a name
                    // character is required), then folders and a file name with an extension.
                    string rPatternResource = "([\'|\"])(\\.\\.[/]{1,})" + "{1," + i + "}" + "(([a-zA-Z0-9-_]{1,}[/]{1,}){1,}[a-zA-Z0-9-_]{1,}\\.[a-zA-Z0-9-_]{1,})";
                    if (Regex.Matches(Parameters.HTMLString, rPatternResource, RegexOptions.IgnoreCase).Count > 0)
                    {
                        string replace = "$1" + BuildApplicationPath(spliteUrl, (i + 1)) + "$3";
                        Parameters.HTMLString = Regex.Replace(Parameters.HTMLString, rPatternResource, replace, RegexOptions.Multiline);
                    }
                }

                #endregion

                #region externalResources
                // Matches only paths that start with "/" right after the quote, so absolute URLs
                // produced above are left alone.
                string rPathResources = "([\'|\"])(([/]{1,}([a-zA-Z0-9-_]{1,})){1,}[a-zA-Z0-9-_]{1,}\\.[a-zA-Z0-9-_]{1,})";
                string replaceE = "$1" + spliteUrl[0] + "//" + spliteUrl[2] + "$2";

                Parameters.HTMLString = Regex.Replace(Parameters.HTMLString, rPathResources, replaceE, RegexOptions.Multiline);
                #endregion

                #region LocalResources
                string pattLocalFiles = "([\'|\"])(file:///)([^:]{1,}:[/]{1,})(([\\w\\d_-]{1,}([/]{1,})){1,})(" + spliteUrl[3] + "[/]{1,})((([\\w\\d_-]{1,}([/]{1,})){1,})([\\w\\d_-]{1,}\\.[\\w\\d_-]{1,}))";
                // $7 is the folder matching the URL's first segment and $8 the rest of the path
                // below it.
                string replaceL = "$1" + spliteUrl[0] + "//" + spliteUrl[2] + "/$7$8";

                Parameters.HTMLString = Regex.Replace(Parameters.HTMLString, pattLocalFiles, replaceL, RegexOptions.Multiline);
                #endregion

                #region HREFresources
                // One or more characters other than ^ * " / \ [ ] : ; | and =.
                string strPatt = @"[^\^\*""/\\\[\]:;\|=]{1,}";
                try
                {
                    // Prefixes quoted names with a dot, such as 'a.png' or 'img/a.png', with the
                    // URL minus its last segment; the lookahead skips the XHTML DTD identifier.
                    Parameters.HTMLString = Regex.Replace(Parameters.HTMLString, @"([\'|\""])(((" + strPatt + @")\." + strPatt + @")|(((?!-//W3C//DTD XHTML 1.0)(" + strPatt + @"[/]{1,})){1,}" + strPatt + @"\." + strPatt + @"))", @"$1" + Parameters.FullUrl.AbsoluteUri.Replace(spliteUrl[spliteUrl.Length - 1], "") + "$2", RegexOptions.Multiline);
                }
                catch (ArgumentException)
                {
                    // When the URL ends in "/", the last segment is empty and String.Replace
                    // throws ArgumentException, so the whole URI is used as the prefix instead.
                    Parameters.HTMLString = Regex.Replace(Parameters.HTMLString, @"([\'|\""])(((" + strPatt + @")\." + strPatt + @")|(((?!-//W3C//DTD XHTML 1.0)(" + strPatt + @"[/]{1,})){1,}" + strPatt + @"\." + strPatt + @"))", @"$1" + Parameters.FullUrl.AbsoluteUri + "$2", RegexOptions.Multiline);
                }

                #endregion
            }
            catch (Exception ex)
            {
                throw new Exception("Problems formatting the htmlstring.\r\nError: " + ex.Message);
            }
        }

        /// <summary>
        /// Recursive; each level appends one more "../" and stops at the first level not found.
        /// </summary>
        private int GetRelativePathDepth(string pattern, int count)
        {
            try
            {
                if (Parameters.HTMLString.Contains(pattern))
                {
                    count++;
                    pattern += "../";
                    count = GetRelativePathDepth(pattern, count);
                }
                return count;
            }
            catch (Exception) { return 1; }
        }

        /// <summary>
        /// Joins the first Length - depth segments, each followed by "/"; a depth at or beyond
        /// Length gives "".
        /// </summary>
        private string BuildApplicationPath(string[] splitedUrlReferer, int depth)
        {
            string path = "";
            try
            {
                for (int i = 0; i < (splitedUrlReferer.Length - depth); i++)
                    path += splitedUrlReferer[i] + "/";
            }
            catch (Exception) { }
            return path;

        }

        private Uri ValidateURL(string url)
        {
            try
            {
                // Throws for null or relative addresses.
                Uri u = new Uri(url);
                return u;
            }
            catch (Exception ex) { throw ex; }
        }
        #endregion

        public object DrawFile(object parameters)
        {
            try
            {
                HTMLShotParameters sParams = new HTMLShotParameters();
                // Throws InvalidCastException unless parameters is a Dictionary<string, object>.
                Dictionary<string, object> dicParams = (Dictionary<string, object>)parameters;

                sParams.URL = dicParams.ContainsKey("URL") ? (string)dicParams["URL"] : null;
                sParams.HTMLString = dicParams.ContainsKey("HTMLString") ? (string)dicParams["HTMLString"] : null;
                // Height and Width values must be boxed ints or null; a missing key leaves them
                // null, which means auto-size.
                sParams.Height = dicParams.ContainsKey("Height") ? (int?)dicParams["Height"] : null;
                sParams.Width = dicParams.ContainsKey("Width") ? (int?)dicParams["Width"] : null;

                HTMLShot hs = new HTMLShot(sParams);
                return hs.HTMLImage;
            }
            catch (Exception ex) { throw ex; }
        }
    }
}
