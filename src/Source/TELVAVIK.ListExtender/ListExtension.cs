namespace TELVAVIK.ListExtender
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    using iTextSharp.text;
    using iTextSharp.text.pdf;
    using iTextSharp.text.html.simpleparser;
    using System.Web;

    public static class ListExtended
    {
        /// <summary>
        /// Whitelist of scalar column types; any other property (nested objects, lists, enums) is
        /// skipped by every export. Nullable forms are listed separately because typeof(int?) is
        /// not typeof(int).
        /// </summary>
        private static bool IsAllowedPropertyInfo(System.Reflection.PropertyInfo prop)
        {
            return !((prop.PropertyType != typeof(string)) &&
                                           (prop.PropertyType != typeof(int)) &&
                                           (prop.PropertyType != typeof(int?)) &&
                                           (prop.PropertyType != typeof(Int64)) &&
                                           (prop.PropertyType != typeof(Int64?)) &&
                                           (prop.PropertyType != typeof(decimal)) &&
                                           (prop.PropertyType != typeof(decimal?)) &&
                                           (prop.PropertyType != typeof(double)) &&
                                           (prop.PropertyType != typeof(double?)) &&
                                           (prop.PropertyType != typeof(bool)) &&
                                           (prop.PropertyType != typeof(bool?)) &&
                                           (prop.PropertyType != typeof(DateTime)) &&
                                           (prop.PropertyType != typeof(DateTime?)) &&
                                           (prop.PropertyType != typeof(DateTimeOffset)) &&
                                           (prop.PropertyType != typeof(DateTimeOffset?)));
        }

        /// <summary>
        /// Convert List<T> to a CSV
        /// </summary>
        /// <typeparam name="T">Any List of Objects</typeparam>
        /// <param name="list">List of objects with fields with primitive values,
        /// if list has contain other list within, the method can fail</param>
        /// <returns>StringBuilder of CSV content</returns>
        public static StringBuilder ExportToCsv<T>(this List<T> list)
        {
            StringBuilder sb = new StringBuilder();

            //Get the properties for type T for the headers
            System.Reflection.PropertyInfo[] propInfos = typeof(T).GetProperties();
            // Header and row loops must skip the same properties in the same order, or values
            // shift under the wrong column names.
            for (int i = 0; i <= propInfos.Length - 1; i++)
            {
                var prop = propInfos[i];
                if (!IsAllowedPropertyInfo(prop))
                {
                    continue;
                }

                // Every field, including the last, is followed by a comma, so each line ends with
                // ",\r\n".
                sb.Append(prop.Name + ",");
            }
            sb.Append("\r\n");

            // An empty list yields only the header line.
            foreach (T item in list)
            {
                for (int i = 0; i <= propInfos.Length - 1; i++)
                {
                    var prop = propInfos[i];
                    if (!IsAllowedPropertyInfo(prop))
                    {
                        continue;
                    }

                    // A null value becomes an empty field. ToString uses the current culture, so a
                    // decimal written with a comma separator is quoted by the next rule.
                    string value = (prop.GetValue(item, null) ?? "").ToString();
                    // Fields with a comma, quote or line break are wrapped in quotes with inner
                    // quotes doubled, e.g. a"b,c becomes "a""b,c".
                    if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
                        value = "\"" + value.Replace("\"", "\"\"") + "\"";

                    sb.Append(value + ",");
                }

                sb.Append("\r\n");
            }

            return sb;
        }

        /// <summary>
        /// Export to CSV
        /// </summary>
        /// <typeparam name="T">Any list of object</typeparam>
        /// <param name="list">List of objects which has fields with primitive types,
        /// if list has contain other list within, the method can fail</param>
        /// <param name="filePath">Full-qualified filePath, ended with proper name and .csv extension 
        /// e.g c:\Test\test.csv</param>
        public static void ExportToCsv<T>(this List<T> list, string filePath)
        {
            // An existing file at filePath is overwritten.
            StringBuilder sb = ExportToCsv<T>(list);

            //Exporting to file
            File.WriteAllText(filePath, sb.ToString());
        }

        /// <summary>
        /// Export to Pdf
        /// </summary>
        /// <typeparam name="T">Any List of Objects</typeparam>
        /// <param name="list">List of objects with fields with primitive values,
        /// if list has contain other list within, the method ignore the list</param>
        /// <param name="filePath">Full/qualified filePath, ended with proper name with extension .pdf, 
        /// e.g c:\PdfExport\test.pdf</param>
        public static void ExportToPdf<T>(this List<T> list, string filePath, PdfLayout layout)
        {
            //doc is going to use for pdf doc formating
            Document doc = new Document();

            //adding PdfWriter to Document instance
            PdfWriter reportWriter = PdfWriter.GetInstance(doc, new FileStream(filePath, FileMode.Create));
            
            // The page size has to be set before Open so that the first page is already landscape.
            if (layout.IsLandscape)
                doc.SetPageSize(PageSize.A4.Rotate());
            
            doc.Open();
            Font primaryFont = FontFactory.GetFont(FontFactory.HELVETICA_BOLD, layout.FontSize);
            Font plainFont = FontFactory.GetFont(FontFactory.HELVETICA, layout.FontSize);

            //Get the properties for type T for the headers
            List<System.Reflection.PropertyInfo> props = typeof(T).GetProperties().ToList();
            props.RemoveAll(x => !IsAllowedPropertyInfo(x));

            //Getting number of columns for the pdf table from the property info
            PdfPTable table = new PdfPTable(props.Count());
            // Equal relative widths; with 3 columns each one gets a third of the table width.
            var widths = new List<float>();
            foreach (var prop in props)
                widths.Add(4f);

            var widthsArray = widths.ToArray();
            table.SetWidths(widthsArray);
            // Stretches the table across the full width between the page margins.
            table.WidthPercentage = 100;
            foreach (var prop in props)
            {
                //Adding the properties as headers of the pdf table
                table.AddCell(new Phrase(prop.Name, primaryFont));
            }

            // Cells fill the table row by row, so the header cells take the first row and each
            // item then fills exactly one row.
            foreach (T data in list)
            {
                //retrieving data of type T to output.
                foreach (var prop in props)
                {
                    //adding type T's data elements.
                    table.AddCell(new Phrase((prop.GetValue(data, null) ?? "").ToString(), plainFont));
                }
            }

            // Add Header
            foreach (PdfHeader header in layout.Headers)
            {
                // The paragraph is built for every header but is added only when its text is
                // non-empty; the trailing newline leaves a line of space below it.
                Paragraph parHeader = new Paragraph(header.Text + Environment.NewLine, new Font(Font.HELVETICA, header.FontSize));
                parHeader.Alignment = header.Alignment;

                if (header.Text != null && header.Text != "")
                    doc.Add(parHeader);
            }

            // The spacer is sized by the last header's font even when that header's text was empty
            // and it was skipped.
            if (layout.Headers.Count > 0)
            {
                // Document order follows the Add calls, so headers come before the table even
                // though the table is built first.
                PdfHeader lastHeader = layout.Headers[layout.Headers.Count - 1];
                Paragraph br = new Paragraph(Environment.NewLine, new Font(Font.HELVETICA, lastHeader.FontSize));
                doc.Add(br);
            }
            // Add table to doc
            doc.Add(table);

            // Add Footer
            foreach (PdfFooter footer in layout.Footers)
            {
                Paragraph parFooter = new Paragraph(footer.Text + Environment.NewLine, new Font(Font.HELVETICA, footer.FontSize));
                parFooter.Alignment = footer.Alignment;

                if (footer.Text != null && footer.Text != "")
                    doc.Add(parFooter);
            }

            //Closing the document
            doc.Close();
        }

        /// <summary>
        /// Export to Pdf
        /// </summary>
        /// <typeparam name="T">Any List of Objects</typeparam>
        /// <param name="list">List of objects with fields with primitive values,
        /// if list has contain other list within, the method ignore the list</param>
        public static void ExportToPdf<T>(this List<T> list, PdfLayout layout)
        {
            // Only valid inside an ASP.NET request, where HttpContext.Current is set. Response
            // headers must be set before any PDF bytes reach the output stream.
            HttpContext.Current.Response.ContentType = "application/pdf";
            // A new GUID as the file name gives every download a different name.
            HttpContext.Current.Response.AddHeader("content-disposition", "attachment;filename=" + Guid.NewGuid() + ".pdf");
            HttpContext.Current.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            
            // HTML consumer (converts HTML Code to Command)
            Document doc = new Document();
            var htmlparser = new HtmlWorker(doc);

            //adding PdfWriter to Document instance
            PdfWriter reportWriter = PdfWriter.GetInstance(doc, HttpContext.Current.Response.OutputStream);

            if (layout.IsLandscape)
                doc.SetPageSize(PageSize.A4.Rotate());

            doc.Open();
            Font primaryFont = FontFactory.GetFont(FontFactory.HELVETICA_BOLD, layout.FontSize);
            Font plainFont = FontFactory.GetFont(FontFactory.HELVETICA, layout.FontSize);


            //Get the properties for type T for the headers
            List<System.Reflection.PropertyInfo> props = typeof(T).GetProperties().ToList();
            props.RemoveAll(x => !IsAllowedPropertyInfo(x));

            //Getting number of columns for the pdf table from the property info
            PdfPTable table = new PdfPTable(props.Count());
            var widths = new List<float>();
            foreach (var prop in props)
                widths.Add(4f);

            var widthsArray = widths.ToArray();
            table.SetWidths(widthsArray);
            table.WidthPercentage = 100;
            foreach (var prop in props)
            {
                //Adding the properties as headers of the pdf table
                table.AddCell(new Phrase(prop.Name, primaryFont));
            }

            foreach (T data in list)
            {
                //retrieving data of type T to output.
                foreach (var prop in props)
                {
                    //adding type T's data elements.
                    table.AddCell(new Phrase((prop.GetValue(data, null) ?? "").ToString(), plainFont));
                }
            }

            // Add Header
            foreach (PdfHeader header in layout.Headers)
            {
                Paragraph parHeader = new Paragraph(header.Text + Environment.NewLine, new Font(Font.HELVETICA, header.FontSize));
                parHeader.Alignment = header.Alignment;

                if (header.Text != null && header.Text != "")
                    doc.Add(parHeader);
            }

            if (layout.Headers.Count > 0)
            {
                PdfHeader lastHeader = layout.Headers[layout.Headers.Count - 1];
                Paragraph br = new Paragraph(Environment.NewLine, new Font(Font.HELVETICA, lastHeader.FontSize));
                doc.Add(br);
            }
            // Add table to doc
            doc.Add(table);

            // Add Footer
            foreach (PdfFooter footer in layout.Footers)
            {
                Paragraph parFooter = new Paragraph(footer.Text + Environment.NewLine, new Font(Font.HELVETICA, footer.FontSize));
                parFooter.Alignment = footer.Alignment;

                if (footer.Text != null && footer.Text != "")
                    doc.Add(parFooter);
            }

            //Closing the document
            doc.Close();


            // Flush sends the finished PDF before End stops the request; nothing after End in this
            // request runs.
            HttpContext.Current.Response.Flush();
            HttpContext.Current.Response.End();
        }
    }


    #region Pdf Export Format

    public class PdfLayout
    {
        public List<PdfHeader> Headers { get; set; } = new List<PdfHeader>();
        public List<PdfFooter> Footers { get; set; } = new List<PdfFooter>();           
        public bool IsLandscape { get; set; } = false;
        /// <summary>
        /// Point size for the table's header and data cells.
        /// </summary>
        public int FontSize { get; set; } = 8;
    }
    
    public class PdfHeader
    {
        public string Text { get; set; }
        public int FontSize { get; set; } = 9;
        /// <summary>
        /// Alignment takes an Element.ALIGN_* value.
        /// </summary>
        public int Alignment { get; set; } = Element.ALIGN_CENTER;
    }

    public class PdfFooter
    {
        public string Text { get; set; }
        public int FontSize { get; set; } = 6;
        public int Alignment { get; set; } = Element.ALIGN_CENTER;
    }

    #endregion
}
