/*
 * Downloads a page, builds a two-widget PDF report of it, then has the exporter shoot the same
 * page as a PNG, writing both into the output folder and printing their paths. The Exporters alias
 * is how the exporter assembly's HTMLShot types are named, as Exporters::HTMLShot.
 */
extern alias Exporters;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;

using DestinationPDF;

namespace Example
{
    //--A PDF report of a page, and the exporter's shot of it: Example.exe <page url> <output folder>
    class Program
    {
        static int Main(string[] args)
        {
            // Exactly two arguments are required; any other count prints the usage and exits with
            // code 1.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: mono Example.exe <page url> <output folder>");
                return 1;
            }
            string url = args[0];
            // CreateDirectory does nothing if the folder already exists, so a rerun into the same
            // folder works.
            Directory.CreateDirectory(args[1]);

            //--The caller's part: a report of the page
            string html;
            // The page's HTML is fetched once here and handed to the HTMLStruct widget together
            // with its address.
            using (WebClient client = new WebClient())
                html = client.DownloadString(url);
            JavaScriptSerializer oSerializer = new JavaScriptSerializer();
            // Widget data is JSON text, so each payload object is serialized before it goes into
            // its widget.
            List<PDFWidget> widgets = new List<PDFWidget>
            {
                new PDFWidget { Type = PDFWidgetType.HTMLText, WidgetData = oSerializer.Serialize(new HTMLText("Page: " + url)) },
                new PDFWidget { Type = PDFWidgetType.HTMLStruct, WidgetData = oSerializer.Serialize(new HTMLStruct(url, html)) }
            };
            // Margins of 40 on every side, and FileName puts report.pdf in the output folder;
            // GetFileName returns this name later.
            DestinationPDF.DestinationPDF.PDFDocumentAttributes docAttribs = new DestinationPDF.DestinationPDF.PDFDocumentAttributes
            {
                FileName = Path.Combine(args[1], "report.pdf"),
                MarginTop = 40, MarginLeft = 40, MarginBottom = 40, MarginRight = 40
            };
            DestinationPDF.DestinationPDF pdf = new DestinationPDF.DestinationPDF(widgets, docAttribs);
            pdf.Save(pdf.GetFileName());

            //--The host's part: the exporter's shot of the page
            Exporters::HTMLShot.IExporter exporter = new Exporters::HTMLShot.HTMLShot();
            string shotPath = Path.Combine(args[1], "shot.png");
            // DrawFile returns object, and the cast assumes a Bitmap comes back; the using block
            // disposes it after saving. Only URL is passed, so no size or HTML is given.
            using (Bitmap shot = (Bitmap)exporter.DrawFile(new Dictionary<string, object> { { "URL", url } }))
                shot.Save(shotPath, ImageFormat.Png);

            // The PDF path is printed first, then the shot's, and 0 signals success.
            Console.WriteLine(pdf.GetFileName());
            Console.WriteLine(shotPath);
            return 0;
        }
    }
}
