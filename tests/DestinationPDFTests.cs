/*
 * Tests DestinationPDF by saving it to a temp file or stream and reading the result back with
 * PdfSharpCore, then checking page counts, file names, margins and embedded images. TextWidgets
 * builds HTMLText widgets whose JSON Value is a numbered row, and SaveAndRead is the shared
 * save-then-open step. Failures are checked too: bad widget JSON, a folder that does not exist, a
 * stream that cannot be written, and an HTMLStruct path that is no URL.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.Advanced;
using PdfSharpCore.Pdf.IO;
using Xunit;
using static DestinationPDF.DestinationPDF;

namespace Tests
{
    public class DestinationPDFTests
    {
        /// <summary>
        /// Builds count widgets numbered from 1, e.g. TextWidgets(2) gives the values "Row 1" and
        /// "Row 2"; the JSON is assembled by hand, so text must hold no quotes or backslashes.
        /// </summary>
        private static List<DestinationPDF.PDFWidget> TextWidgets(int count, string text = "Row ")
        {
            return Enumerable.Range(1, count).Select(i => new DestinationPDF.PDFWidget
            {
                Type = DestinationPDF.PDFWidgetType.HTMLText,
                WidgetData = "{\"Value\":\"" + text + i + "\"}"
            }).ToList();
        }

        private static PdfDocument SaveAndRead(DestinationPDF.DestinationPDF pdf)
        {
            // A random name in the temp folder keeps each save apart from the others.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".pdf");
            pdf.Save(path);
            // Import mode opens the file for reading its pages and resources.
            return PdfReader.Open(path, PdfDocumentOpenMode.Import);
        }

        [Fact]
        public void TextWidgetsBecomeRowsThatFlowOntoASecondPage()
        {
            DestinationPDF.DestinationPDF pdf = new DestinationPDF.DestinationPDF(TextWidgets(1));
            Assert.Equal(1, SaveAndRead(pdf).PageCount);
            // One row fits on one page, while 80 rows must overflow onto exactly one more page.
            Assert.Equal(2, SaveAndRead(new DestinationPDF.DestinationPDF(TextWidgets(80))).PageCount);

            // With no attributes, the file name must still lie in the temp folder and end in .pdf.
            Assert.StartsWith(Path.GetTempPath(), pdf.GetFileName());
            Assert.EndsWith(".pdf", pdf.GetFileName());

            List<DestinationPDF.PDFWidget> badData = TextWidgets(1);
            badData[0].WidgetData = "no json";
            // Widget JSON is read in the constructor, so bad data must fail there rather than at
            // Save.
            Assert.ThrowsAny<System.ArgumentException>(() => new DestinationPDF.DestinationPDF(badData));
            // Saving under a folder that does not exist, inside a fresh TestPage folder, must
            // raise an IOException.
            Assert.ThrowsAny<IOException>(() => pdf.Save(Path.Combine(new TestPage().Folder, "none", "a.pdf")));
        }

        [Fact]
        public void DocumentAttributesGiveTheFileNameAndTheMargins()
        {
            string fileName = Path.Combine(Path.GetTempPath(), "report.pdf");
            // A top margin of 770 leaves so little height that two rows must take two pages.
            DestinationPDF.DestinationPDF pdf = new DestinationPDF.DestinationPDF(TextWidgets(2),
                new PDFDocumentAttributes { FileName = fileName, MarginTop = 770 });

            Assert.Equal(fileName, pdf.GetFileName());
            Assert.Equal(2, SaveAndRead(pdf).PageCount);

            //--Long rows wrap in the column between the margins, onto more pages
            string words = string.Concat(Enumerable.Repeat("word ", 80));
            // Left and right margins of 250 narrow the column, so 80-word rows wrap, and ten of
            // them need more than one page.
            Assert.True(SaveAndRead(new DestinationPDF.DestinationPDF(TextWidgets(10, words),
                new PDFDocumentAttributes { MarginLeft = 250, MarginRight = 250 })).PageCount > 1);
        }

        [Fact]
        public void SaveToStreamWritesThePdf()
        {
            MemoryStream stream = new MemoryStream();
            new DestinationPDF.DestinationPDF(TextWidgets(3)).Save(stream);

            // Rewind, so that reading starts at the first byte rather than where writing stopped.
            stream.Position = 0;
            Assert.Equal(1, PdfReader.Open(stream, PdfDocumentOpenMode.Import).PageCount);
            // A MemoryStream over a fixed byte array and marked read-only cannot be written, so
            // Save must raise NotSupportedException.
            Assert.Throws<System.NotSupportedException>(() => new DestinationPDF.DestinationPDF(TextWidgets(3)).Save(new MemoryStream(new byte[0], false)));
        }

        [Fact]
        public void HTMLStructWidgetPutsItsShotIntoThePdf()
        {
            TestPage page = new TestPage();
            // The image path is relative, ../img/x.png from page/, so it only reaches the red
            // square if it is resolved against FullPath.
            string html = "<html><body><p>Report</p><img src=\"../img/x.png\"></body></html>";
            DestinationPDF.PDFWidget widget = new DestinationPDF.PDFWidget
            {
                Type = DestinationPDF.PDFWidgetType.HTMLStruct,
                WidgetData = new JavaScriptSerializer().Serialize(new { FullPath = page.Write("page/index.html", html), HTMLString = html }),
                Attributes = new DestinationPDF.PDFWidget.PDFWidgetAttributes { Width = 300 }
            };

            // The first page's /XObject dictionary holds its image resources.
            PdfDictionary images = SaveAndRead(new DestinationPDF.DestinationPDF(new List<DestinationPDF.PDFWidget> { widget }))
                .Pages[0].Resources.Elements.GetDictionary("/XObject");

            Assert.NotNull(images);
            // Each entry is a reference to an image dictionary, and one must be 300 pixels wide,
            // matching the widget's Width attribute.
            Assert.Contains(images.Elements.Values.Select(image => ((PdfDictionary)((PdfReference)image).Value).Elements.GetInteger("/Width")), width => width == 300);

            widget.WidgetData = "{\"FullPath\":\"no url\"}";
            // A FullPath that is no URL must make the constructor throw, with an exception of any
            // type.
            Assert.ThrowsAny<System.Exception>(() => new DestinationPDF.DestinationPDF(new List<DestinationPDF.PDFWidget> { widget }));
        }
    }
}
