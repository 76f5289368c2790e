/*
 * Tests HTMLShot's static GetHTMLShot overloads and its IExporter DrawFile against pages made by
 * TestPage, whose red square shows in a shot only if the page's relative image reference was
 * resolved. Checks cover sizing from content or from given dimensions, HTML read from the URL,
 * given as a string or given as BinaryFormatter bytes, stream output as PNG, and addresses that
 * are no URL. Parallel runs are turned off for the whole assembly because two tests compare the
 * temp folder's file list before and after a shot.
 */
extern alias Exporters;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;

//--The temp-file checks count the temp folder's files: no other test may make some meanwhile
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class HTMLShotTests
    {
        private readonly TestPage Page = new TestPage();
        private const string PageHTML = "<html><body><p>Shot</p><img src=\"../img/x.png\"></body></html>";

        [Fact]
        public void PageByUrlIsSizedFromItsContentOrAsGiven()
        {
            // The page is written to disk here, because this overload gets only the URL and must
            // load the HTML from it.
            string url = Page.Write("page/index.html", PageHTML);
            string[] tempFiles = Directory.GetFiles(Path.GetTempPath());

            Bitmap fromContent = HTMLShot.HTMLShot.GetHTMLShot(url);
            // The shot must leave no new file in the temp folder.
            Assert.Empty(Directory.GetFiles(Path.GetTempPath()).Except(tempFiles));
            // Sizing from content must at least hold the 40x30 square.
            Assert.True(fromContent.Width > 40 && fromContent.Height > 30);
            Assert.True(TestPage.Shows(fromContent, TestPage.Red));

            Bitmap given = HTMLShot.HTMLShot.GetHTMLShot(url, 320, 240);
            Assert.Equal(new Size(320, 240), given.Size);
        }

        [Theory]
        [InlineData("page/index.html", "../img/x.png")]
        [InlineData("img/index.html", "x.png")]
        public void HTMLStringReferencesAreResolvedAgainstTheUrl(string pagePath, string source)
        {
            // The page file is never written, so the image can only come from resolving source
            // against the URL; both cases lead to img/x.png.
            Bitmap shot = HTMLShot.HTMLShot.GetHTMLShot(Page.Url(pagePath), "<html><body><p>Shot</p><img src=\"" + source + "\"></body></html>");

            Assert.True(TestPage.Shows(shot, TestPage.Red));
        }

        [Fact]
        public void StreamOverloadWritesTheShotInTheGivenFormat()
        {
            MemoryStream stream = new MemoryStream();
            HTMLShot.HTMLShot.GetHTMLShot(Page.Url("page/index.html"), PageHTML, stream, ImageFormat.Png);

            byte[] signature = { 0x89, (byte)'P', (byte)'N', (byte)'G' };
            // A PNG starts with the byte 0x89 followed by the letters PNG.
            Assert.Equal(signature, new ArraySegment<byte>(stream.ToArray(), 0, 4));
        }

        [Fact]
        public void BinarySerializedHTMLStringIsShot()
        {
            MemoryStream serialized = new MemoryStream();
            // The string goes in as BinaryFormatter bytes, and page/none.html does not exist, so
            // the red square can only come from the deserialized HTML.
            new BinaryFormatter().Serialize(serialized, PageHTML);

            Bitmap shot = HTMLShot.HTMLShot.GetHTMLShot(Page.Url("page/none.html"), serialized.ToArray());

            Assert.True(TestPage.Shows(shot, TestPage.Red));
        }

        [Fact]
        public void AddressThatIsNoUrlGivesNothing()
        {
            MemoryStream stream = new MemoryStream();
            // For an address that is no URL, the static overloads must return null and write
            // nothing rather than throw.
            HTMLShot.HTMLShot.GetHTMLShot("no url", stream);

            Assert.Null(HTMLShot.HTMLShot.GetHTMLShot("no url"));
            Assert.Equal(0, stream.Length);
        }

        [Fact]
        public void ExporterDrawsTheFileOfItsParameters()
        {
            Exporters::HTMLShot.IExporter exporter = new Exporters::HTMLShot.HTMLShot();
            string[] tempFiles = Directory.GetFiles(Path.GetTempPath());

            // Parameters are keyed by name, with Width and Height as boxed ints; HTMLString
            // supplies the page, because page/index.html is never written in this test.
            Bitmap shot = (Bitmap)exporter.DrawFile(new Dictionary<string, object>
            {
                { "URL", Page.Url("page/index.html") }, { "HTMLString", PageHTML }, { "Width", 300 }, { "Height", 200 }
            });

            Assert.Empty(Directory.GetFiles(Path.GetTempPath()).Except(tempFiles));
            Assert.Equal(new Size(300, 200), shot.Size);
            Assert.True(TestPage.Shows(shot, TestPage.Red));
        }

        [Fact]
        public void ExporterThrowsOnAnAddressThatIsNoUrlOrAPageThatDoesNotLoad()
        {
            Exporters::HTMLShot.IExporter exporter = new Exporters::HTMLShot.HTMLShot();

            // Unlike GetHTMLShot, DrawFile must let a UriFormatException through, and a page file
            // that is missing must fail with an exception of any type.
            Assert.Throws<UriFormatException>(() => exporter.DrawFile(new Dictionary<string, object> { { "URL", "no url" } }));
            Assert.ThrowsAny<Exception>(() => exporter.DrawFile(new Dictionary<string, object> { { "URL", Page.Url("page/none.html") } }));
        }
    }
}
