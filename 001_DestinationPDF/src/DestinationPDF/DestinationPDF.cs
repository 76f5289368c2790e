/*
 * Builds a PDF from a list of widgets. Each widget's JSON payload is deserialized into an
 * HTMLStruct or HTMLText, and each of those appends rows to a single-column MigraDoc table in one
 * section. The constructors that take widgets call Initialize and then DrawPdfFile, so the
 * finished PdfDocument exists once construction returns. DrawPdfFile formats the MigraDoc document
 * and renders each formatted page onto a new page of Doc. Save writes Doc to a path or a stream,
 * and GetFileName returns the chosen or temp-derived name, which Save itself never uses.
 */
using System;
using System.Collections.Generic;

using PdfSharpCore;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using PdfSharpCore.Utils;

using MigraDocCore.DocumentObjectModel;
using MigraDocCore.Rendering;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using SixLabors.ImageSharp.PixelFormats;

using System.Web.Script.Serialization;
using System.IO;

namespace DestinationPDF
{
    public class DestinationPDF
    {
        /// <summary>
        /// Groups the document attributes with the widget list; nothing in this class reads it.
        /// </summary>
        public struct DestinationPDFParameters
        {
            public PDFDocumentAttributes DocAttributes;
            public List<PDFWidget> Widgets;
        }
        public struct PDFDocumentAttributes
        {
            public string FileName;
            /// <summary>
            /// Margins in points; a null margin keeps the MigraDoc default for that side, both in
            /// the page setup and in the column width calculation.
            /// </summary>
            public double? MarginTop, MarginLeft, MarginBottom, MarginRight;
        }

        /// <summary>
        /// Output document; only DrawPdfFile adds pages to it, and both Save overloads write it.
        /// </summary>
        private PdfDocument Doc;
        private PDFDocumentAttributes DocAttributes;

        /// <summary>
        /// Drawn in list order by DrawPdfFile, one table row per drawn widget.
        /// </summary>
        private List<PDFWidget> Widgets;

        //--Constructor
        public DestinationPDF()
        {
        }

        /// <summary>
        /// Order matters: Initialize must set Doc, DocAttributes and Widgets before DrawPdfFile
        /// reads them.
        /// </summary>
        public DestinationPDF(List<PDFWidget> widgetsList)
        {
            Initialize(widgetsList);
            DrawPdfFile();
        }

        public DestinationPDF(List<PDFWidget> widgetsList,
            PDFDocumentAttributes docAttribs)
        {
            Initialize(widgetsList, docAttribs);
            DrawPdfFile();
        }

        //--Methods
        private void Initialize(List<PDFWidget> widgetsList)
        {
            try
            {
                Doc = new PdfDocument();

                // Keeps only the temp file's bare name with a pdf extension: the lookahead starts
                // the match after the last backslash and the greedy part runs to the last dot, so
                // a path ending in \tmp1A2B.tmp gives tmp1A2B.pdf.
                DocAttributes.FileName =
                    System.Text.RegularExpressions.Regex.Match(Path.GetTempFileName(),@"(?!.*\\).*\.").Value + "pdf";

                Widgets = widgetsList;
            }
            catch (Exception ex)
            {
            }
        }
        private void Initialize(List<PDFWidget> widgetsList, PDFDocumentAttributes docAttribs)
        {
            try
            {
                Doc = new PdfDocument();

                DocAttributes = docAttribs;
                // A caller-supplied FileName wins; only a null name falls back to the temp-derived
                // name, so an empty string is kept as given.
                DocAttributes.FileName = DocAttributes.FileName != null ? DocAttributes.FileName :
                    System.Text.RegularExpressions.Regex.Match(Path.GetTempFileName(), @"(?!.*\\).*\.").Value + "pdf";

                Widgets = widgetsList;
            }
            catch (Exception ex)
            {
            }
        }

        private void DrawPdfFile()
        {
            try
            {
                //--JSON serializer
                JavaScriptSerializer oSerializer = new JavaScriptSerializer();

                //--PDF output
                Document DocMigra = new Document();
                // All widgets go into this single section; each margin below takes the attribute
                // value as points when set and otherwise reassigns the current default.
                Section sectionPdf = DocMigra.AddSection();

                //--pageAttributes
                sectionPdf.PageSetup.TopMargin = DocAttributes.MarginTop != null ? new Unit(DocAttributes.MarginTop.Value) : sectionPdf.PageSetup.TopMargin;
                sectionPdf.PageSetup.LeftMargin = DocAttributes.MarginLeft != null ? new Unit(DocAttributes.MarginLeft.Value) : sectionPdf.PageSetup.LeftMargin;
                sectionPdf.PageSetup.BottomMargin = DocAttributes.MarginBottom != null ? new Unit(DocAttributes.MarginBottom.Value) : sectionPdf.PageSetup.BottomMargin;
                sectionPdf.PageSetup.RightMargin = DocAttributes.MarginRight != null ? new Unit(DocAttributes.MarginRight.Value) : sectionPdf.PageSetup.RightMargin;

                //--Layout
                MigraDocCore.DocumentObjectModel.Tables.Table tableLayout = sectionPdf.AddTable();
                MigraDocCore.DocumentObjectModel.Tables.Column columnTable = tableLayout.AddColumn();
                // The single column spans the text area, e.g. a page width of 595 with left and
                // right margins of 72 gives 451 points; widths come from DefaultPageSetup, with a
                // set margin attribute replacing its default.
                columnTable.Width =(float)DocMigra.DefaultPageSetup.PageWidth - (float)(DocAttributes.MarginLeft ?? DocMigra.DefaultPageSetup.LeftMargin.Point) - (float)(DocAttributes.MarginRight ?? DocMigra.DefaultPageSetup.RightMargin.Point);

                //--Render output
                DocumentRenderer renderObj = new DocumentRenderer(DocMigra);
                
                //--Image source of the widgets' images
                ImageSource.ImageSourceImpl = ImageSource.ImageSourceImpl ?? new ImageSharpImageSource<Rgba32>();

                //--Generate widgets
                foreach (PDFWidget pdfWidgetItem in Widgets)
                {
                    // The image source is set before this loop because HTMLStruct loads its
                    // picture through ImageSource.FromFile; widget types other than these two
                    // cases add nothing.
                    switch (pdfWidgetItem.Type)
                    {
                        case PDFWidgetType.HTMLStruct:
                            // WidgetData must be JSON whose names match the target class's public
                            // fields, e.g. FullPath and HTMLString for HTMLStruct.
                            HTMLStruct objHTMLStruct = oSerializer.Deserialize<HTMLStruct>(pdfWidgetItem.WidgetData);
                            objHTMLStruct.DrawToPDF(DocMigra, tableLayout, pdfWidgetItem.Attributes);
                            break;
                        case PDFWidgetType.HTMLText:
                            HTMLText objHTMLText = oSerializer.Deserialize<HTMLText>(pdfWidgetItem.WidgetData);
                            objHTMLText.DrawToPDF(DocMigra, tableLayout, pdfWidgetItem.Attributes);
                            break;
                        default:
                            break;
                    }
                }

                //--Render widgets into PDF pages
                renderObj.PrepareDocument();
                // PrepareDocument runs after all widgets are added, so its page count covers every
                // row; each formatted page gets its own new PdfPage in Doc.
                for (int pageNumber = 0; pageNumber < renderObj.FormattedDocument.PageCount; pageNumber++)
                {
                    PdfPage pdfPageNew = new PdfPage();

                    Doc.AddPage(pdfPageNew);
                    XGraphics xgTmp = XGraphics.FromPdfPage(pdfPageNew);
                    xgTmp.MUH = PdfFontEncoding.Unicode;

                    // RenderPage counts pages from 1, hence pageNumber + 1.
                    renderObj.RenderPage(xgTmp, pageNumber + 1);
                }

            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the name set in Initialize, which is not the path Save writes to.
        /// </summary>
        public String GetFileName()
        {
            return DocAttributes.FileName;
        }

        public void Save(string path)
        {
            try
            {
                Doc.Save(path);
            }
            catch (Exception ex)
            {
                throw;
            }
        }
        public void Save(Stream stream)
        {
            try
            {
                MemoryStream memStream = new MemoryStream();
                // The false argument keeps memStream open so its whole buffer can then be copied
                // into the caller's stream, which is left open.
                Doc.Save(memStream, false);
                memStream.WriteTo(stream);

            }
            catch (Exception ex)
            {
                throw;
            }
        }

    }
}
