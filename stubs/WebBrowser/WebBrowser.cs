//-- Stand-in for System.Windows.Forms.WebBrowser, whose engine Mono does not have here.
//-- A plain renderer, not a browser: Navigate loads the page with WebClient and it is then
//-- Complete; the page shows as its text, tags stripped, black on white, with each <img src>
//-- that loads, resolved against the page's own address, drawn below it.
//-- It stands in the global namespace, so that it is found before the type of `using System.Windows.Forms;`.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;

public class WebBrowser : IDisposable
{
    private const int PageWidth = 800;
    private static readonly Font PageFont = new Font(FontFamily.GenericSansSerif, 12);

    private string PageText = "";
    private SizeF PageTextSize;
    private List<Bitmap> PageImages = new List<Bitmap>();

    public bool ScrollBarsEnabled;
    public bool ScriptErrorsSuppressed;
    public int Width, Height;
    public WebBrowserReadyState ReadyState = WebBrowserReadyState.Uninitialized;
    public Rectangle ScrollRectangle;

    //--The page is its own Document and Body
    public WebBrowser Document { get { return this; } }
    public WebBrowser Body { get { return this; } }

    /// <summary>
    /// This loads the page synchronously and throws if the download fails. In WinForms, Navigate
    /// returns at once and ReadyState reaches Complete later.
    /// </summary>
    public void Navigate(string urlString)
    {
        Uri address = new Uri(urlString);
        using (WebClient client = new WebClient())
        {
            string html = client.DownloadString(address);
            PageText = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, "<[^>]*>", " "), @"\s+", " ")).Trim();
            foreach (Match img in Regex.Matches(html, @"<img[^>]*?\ssrc\s*=\s*[""']([^""']*)[""']", RegexOptions.IgnoreCase))
            {
                try { PageImages.Add(new Bitmap(new MemoryStream(client.DownloadData(new Uri(address, img.Groups[1].Value))))); }
                catch (Exception) { }
            }
        }
        using (Bitmap measure = new Bitmap(1, 1))
        using (Graphics g = Graphics.FromImage(measure))
            PageTextSize = g.MeasureString(PageText, PageFont, PageWidth);
        int width = (int)Math.Ceiling(PageTextSize.Width), height = (int)Math.Ceiling(PageTextSize.Height);
        foreach (Bitmap image in PageImages)
        {
            width = Math.Max(width, image.Width);
            height += image.Height;
        }
        ScrollRectangle = new Rectangle(0, 0, width, height);
        ReadyState = WebBrowserReadyState.Complete;
    }

    public void DrawToBitmap(Bitmap bitmap, Rectangle targetBounds)
    {
        using (Graphics g = Graphics.FromImage(bitmap))
        {
            g.SetClip(targetBounds);
            g.FillRectangle(Brushes.White, targetBounds);
            g.DrawString(PageText, PageFont, Brushes.Black, new RectangleF(targetBounds.X, targetBounds.Y, PageWidth, PageTextSize.Height));
            float top = targetBounds.Y + PageTextSize.Height;
            foreach (Bitmap image in PageImages)
            {
                g.DrawImage(image, targetBounds.X, top, image.Width, image.Height);
                top += image.Height;
            }
        }
    }

    public void Dispose()
    {
        foreach (Bitmap image in PageImages)
            image.Dispose();
    }
}
