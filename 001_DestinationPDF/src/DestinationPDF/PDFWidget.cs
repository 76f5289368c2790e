/*
 * Defines the widget record that DestinationPDF consumes and the two widget kinds it can draw.
 * PDFWidget carries a type tag, a JSON payload and an optional size. DestinationPDF deserializes
 * the payload into HTMLStruct or HTMLText and calls DrawToPDF with the widget's attributes.
 * HTMLStruct turns HTML into a PNG image row through HTMLShot, while HTMLText adds a paragraph
 * row; both append to the same table, so rows follow widget order.
 */
using System;

using System.Web.Script.Serialization;

using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;

using HTMLShot;
using System.Drawing;
using System.IO;

namespace DestinationPDF
{
    public class PDFWidget
    {
        public struct PDFWidgetAttributes
        {
            /// <summary>
            /// Read only by HTMLStruct, which truncates each value to an int, e.g. 120.7 becomes
            /// 120, and passes null on unchanged.
            /// </summary>
            public double? Width,Height;
        }

        public PDFWidgetType Type;
        /// <summary>
        /// JSON text that DestinationPDF deserializes into HTMLStruct or HTMLText according to
        /// Type.
        /// </summary>
        public string WidgetData;
        public PDFWidgetAttributes Attributes;

        public PDFWidget()
        {
        }
    }

    public enum PDFWidgetType 
    { 
        HTMLText, 
        HTMLStruct 
    }

    public interface IDestinationPDF
    {
        void DrawToPDF(Document DocMigra,
                        Table tableLayout,PDFWidget.PDFWidgetAttributes pdfWidgetAttribs);
    }
    public class HTMLStruct : IDestinationPDF
    {
        public string HTMLString;
        public string FullPath;

        public HTMLStruct()
        {
        }
        public HTMLStruct(string fullPath)
        {
            FullPath = fullPath;
        }
        public HTMLStruct(string fullPath, string htmlString)
        {
            FullPath = fullPath;
            HTMLString = htmlString;
        }

        //--Methods
        public void DrawToPDF(Document DocMigra, Table tableLayout,
                        PDFWidget.PDFWidgetAttributes pdfWidgetAttribs)
        {
            try
            {
                //--Shot image
                Bitmap objBit = HTMLShot.HTMLShot.GetHTMLShot(FullPath, HTMLString,
                            pdfWidgetAttribs.Width != null ? (int)pdfWidgetAttribs.Width : (int?)null,
                            pdfWidgetAttribs.Height != null ? (int)pdfWidgetAttribs.Height : (int?)null);

                // ChangeExtension only alters the path string, so the PNG is written to a new file
                // beside the temp file that GetTempFileName created; the bitmap is disposed once
                // saved because only the file is used afterwards.
                string tempFilePath = Path.ChangeExtension(Path.GetTempFileName(), "png");
                objBit.Save(tempFilePath, System.Drawing.Imaging.ImageFormat.Png);
                objBit.Dispose();

                //--Add shot to pdf
                var row = tableLayout.AddRow();
                var cell = new MigraDocCore.DocumentObjectModel.Tables.Cell();
                // The cell refers to the image by its file path, so the PNG file must exist when
                // the image is loaded.
                cell.AddImage(ImageSource.FromFile(tempFilePath));

                row.Cells.Add(cell);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

    }

    public class HTMLText : IDestinationPDF
    {
        public string Value;

        public HTMLText()
        {
        }
        public HTMLText(string value)
        {
            Value = value;
        }

        //--Methods
        public void DrawToPDF(Document DocMigra, Table tableLayout,
                        PDFWidget.PDFWidgetAttributes pdfWidgetAttribs)
        {
            // Unlike HTMLStruct, an exception here is caught and not rethrown, so drawing goes on
            // without this widget.
            try
            {
                //--Add text to pdf
                var row = tableLayout.AddRow();
                var cell = new MigraDocCore.DocumentObjectModel.Tables.Cell();

                var paragraphObj = cell.AddParagraph();
                // Value becomes one formatted-text run in the new row's cell.
                paragraphObj.AddFormattedText(Value);

                row.Cells.Add(cell);
            }
            catch (Exception ex)
            {
            }
        }
    }
}
