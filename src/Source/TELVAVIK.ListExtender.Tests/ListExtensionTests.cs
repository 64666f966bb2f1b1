/*
 * Tests the list export extensions by running each export on small fixed lists and checking the
 * result. CSV output is compared whole as text. Each PDF is read back with iTextSharp, and the raw
 * content stream of its first page is searched for text operators such as "(Pen)Tj". PDF exports
 * to a file go through a temp file. The response export runs inside a fake ASP.NET context whose
 * host captures the sent bytes.
 */
namespace TELVAVIK.ListExtender.Tests
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Web;
    using System.Web.Hosting;

    using iTextSharp.text.pdf;
    using Xunit;

    public class ListExtensionTests
    {
        /// <summary>
        /// Expected CSV for Rows: a header of property names, then one line per item, with every
        /// field (the last included) followed by a comma and each line ended by CRLF.
        /// </summary>
        private const string Csv = "Name,Count,\r\nPen,2,\r\nInk,5,\r\n";

        /// <summary>
        /// Shared by several tests and not changed by any of them, so the same two items always
        /// give the expected output.
        /// </summary>
        private static readonly List<Row> Rows = new List<Row>
        {
            new Row { Name = "Pen", Count = 2 },
            new Row { Name = "Ink", Count = 5 }
        };

        public class Row
        {
            public string Name { get; set; }
            public int Count { get; set; }
        }

        /// <summary>
        /// Adds a property that the CSV test expects to be dropped, because columns come from the
        /// list's element type, not from each item's own type.
        /// </summary>
        public class ColouredRow : Row
        {
            public string Colour { get; set; }
        }

        /// <summary>
        /// Mixes exported types (a string and a nullable decimal) with a list and a class, which
        /// the tests expect to be left out.
        /// </summary>
        public class Mixed
        {
            public string Name { get; set; }
            public decimal? Price { get; set; }
            public List<string> Tags { get; set; }
            public Row Part { get; set; }
        }

        /// <summary>
        /// The ASP.NET host's part: SimpleWorkerRequest's own SendResponseFromMemory turns the bytes
        /// into text with Encoding.Default, which spoils a PDF's binary streams, so this one keeps them.
        /// </summary>
        private class Host : SimpleWorkerRequest
        {
            /// <summary>
            /// Receives every byte the response sends, in order, so the test can read the whole PDF
            /// after Flush.
            /// </summary>
            public readonly MemoryStream Body = new MemoryStream();

            /// <summary>
            /// Maps the virtual root "/" onto the temp folder with an empty query string; the text
            /// writer is discarded because the body is captured in Body instead.
            /// </summary>
            public Host() : base("/", Path.GetTempPath(), "Export.ashx", "", TextWriter.Null)
            {
            }

            public override void SendResponseFromMemory(byte[] data, int length)
            {
                Body.Write(data, 0, length);
            }
        }

        /// <summary>
        /// Reads the temp file into memory before deleting it, so the returned reader does not
        /// depend on the file.
        /// </summary>
        private static PdfReader Pdf<T>(List<T> list, PdfLayout layout)
        {
            string path = Path.GetTempFileName();
            list.ExportToPdf(path, layout);
            byte[] pdf = File.ReadAllBytes(path);
            File.Delete(path);
            return new PdfReader(pdf);
        }

        private static string Content(PdfReader reader)
        {
            return Encoding.ASCII.GetString(reader.GetPageContent(1));
        }

        private static float TableTop(PdfLayout layout)
        {
            // Captures the number just before the Tm that places the "Name" header cell, which is
            // the y coordinate of the text matrix. For "1 0 0 1 36 760.5 Tm /F1 12 Tf (Name)Tj" it
            // gives 760.5. PDF y grows upward, so a larger gap above the table gives a smaller
            // value.
            Match name = Regex.Match(Content(Pdf(Rows, layout)), @"([\d.]+) Tm\s+/\w+ [\d.]+ Tf\s+\(Name\)Tj");
            // PDF numbers use a dot, so parsing must not follow the machine's culture.
            return float.Parse(name.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        /// <summary>The CSV as a StringBuilder.</summary>
        [Fact]
        public void ExportToCsv_ReturnsHeaderAndOneLinePerItem()
        {
            Assert.Equal(Csv, Rows.ExportToCsv().ToString());
        }

        /// <summary>A value holding a comma, quote or line break is quoted; an item of a derived type keeps T's columns.</summary>
        [Fact]
        public void ExportToCsv_QuotesValuesAndKeepsTheHeaderColumns()
        {
            var list = new List<Row>
            {
                new Row { Name = "Pen, \"blue\"", Count = 1 },
                new ColouredRow { Name = "Ink\r\nred", Count = 2, Colour = "red" }
            };

            // The inner quotes are doubled and the value is wrapped in quotes; the CRLF stays
            // inside the quotes; ColouredRow's Colour gets no column.
            Assert.Equal("Name,Count,\r\n\"Pen, \"\"blue\"\"\",1,\r\n\"Ink\r\nred\",2,\r\n", list.ExportToCsv().ToString());
        }

        /// <summary>The CSV in a file.</summary>
        [Fact]
        public void ExportToCsvFile_WritesTheCsvToTheFile()
        {
            string path = Path.GetTempFileName();
            Rows.ExportToCsv(path);
            Assert.Equal(Csv, File.ReadAllText(path));
            File.Delete(path);
        }

        /// <summary>An A4 PDF file with the headers, the table and the footers.</summary>
        [Fact]
        public void ExportToPdfFile_WritesHeadersTableAndFootersOnA4()
        {
            var layout = new PdfLayout();
            layout.Headers.Add(new PdfHeader { Text = "Stock" });
            layout.Footers.Add(new PdfFooter { Text = "Page end" });

            PdfReader reader = Pdf(Rows, layout);

            Assert.Equal(1, reader.NumberOfPages);
            // A4 in PDF points is 595 by 842.
            Assert.Equal(595, reader.GetPageSizeWithRotation(1).Width);
            Assert.Equal(842, reader.GetPageSizeWithRotation(1).Height);
            string content = Content(reader);
            foreach (string text in new[] { "Stock", "Name", "Count", "Pen", "2", "Ink", "5", "Page end" })
            {
                // "2" and "5" are the Count values, written as text like the names.
                Assert.Contains("(" + text + ")Tj", content);
            }
        }

        /// <summary>The PDF streamed as a download into the current ASP.NET response.</summary>
        [Fact]
        public void ExportToPdfResponse_StreamsThePdfIntoTheResponse()
        {
            var host = new Host();
            // Sets a current context so the ExportToPdf overload without a path has a Response to
            // write to.
            HttpContext.Current = new HttpContext(host);

            Rows.ExportToPdf(new PdfLayout());
            // Flushing pushes the buffered output through Host.SendResponseFromMemory into Body.
            HttpContext.Current.Response.Flush();

            Assert.Equal("application/pdf", HttpContext.Current.Response.ContentType);
            byte[] body = host.Body.ToArray();
            Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(body, 0, 5));
            // The body must end with the PDF trailer marker, so nothing else is written after the
            // PDF.
            Assert.EndsWith("%%EOF\n", Encoding.ASCII.GetString(body));
            Assert.Contains("(Ink)Tj", Content(new PdfReader(body)));
        }

        /// <summary>Only properties of the allowed types are exported, and a null value is written empty.</summary>
        [Fact]
        public void OtherPropertyTypesAreLeftOutAndNullIsWrittenEmpty()
        {
            var list = new List<Mixed>
            {
                new Mixed { Name = "Pen", Tags = new List<string> { "blue" }, Part = new Row() }
            };

            // The null Price becomes an empty field; Tags and Part get no column.
            Assert.Equal("Name,Price,\r\nPen,,\r\n", list.ExportToCsv().ToString());

            string content = Content(Pdf(list, new PdfLayout()));
            Assert.Contains("(Price)Tj", content);
            Assert.DoesNotContain("(Tags)Tj", content);
            Assert.DoesNotContain("(Part)Tj", content);
        }

        /// <summary>IsLandscape turns the A4 page.</summary>
        [Fact]
        public void IsLandscapeGivesLandscapeA4()
        {
            PdfReader reader = Pdf(Rows, new PdfLayout { IsLandscape = true });

            Assert.Equal(842, reader.GetPageSizeWithRotation(1).Width);
            Assert.Equal(595, reader.GetPageSizeWithRotation(1).Height);
        }

        /// <summary>A header or footer without text adds nothing to the page.</summary>
        [Fact]
        public void HeaderOrFooterWithoutTextIsNotAdded()
        {
            var plain = new PdfLayout();
            plain.Headers.Add(new PdfHeader { Text = "Stock" });
            plain.Footers.Add(new PdfFooter { Text = "Page end" });
            var withEmpty = new PdfLayout();
            withEmpty.Headers.Add(new PdfHeader { Text = "" });
            withEmpty.Headers.Add(new PdfHeader { Text = "Stock" });
            withEmpty.Footers.Add(new PdfFooter { Text = "Page end" });
            // Text is left unset here, and this footer is also expected to add nothing.
            withEmpty.Footers.Add(new PdfFooter());

            // Equal content streams show that the empty entries add neither text nor space.
            Assert.Equal(Content(Pdf(Rows, plain)), Content(Pdf(Rows, withEmpty)));
        }

        /// <summary>The gap before the table takes the last header's font size, and only when there are headers.</summary>
        [Fact]
        public void GapBeforeTableFollowsLastHeaderFontSizeOnlyWithHeaders()
        {
            // The headers have empty text, so they draw nothing and only their font sizes differ.
            var small = new PdfLayout();
            small.Headers.Add(new PdfHeader { Text = "", FontSize = 20 });
            small.Headers.Add(new PdfHeader { Text = "", FontSize = 9 });
            var large = new PdfLayout();
            large.Headers.Add(new PdfHeader { Text = "", FontSize = 9 });
            large.Headers.Add(new PdfHeader { Text = "", FontSize = 20 });

            float gapOf9 = TableTop(small);
            // The table starts lower with a last header of size 9 than with no headers at all.
            Assert.True(gapOf9 < TableTop(new PdfLayout()));
            // With 20 last, the table is lower still; in small, the first header's size 20 has no
            // effect.
            Assert.True(TableTop(large) < gapOf9);
        }
    }
}
