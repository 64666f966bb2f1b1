<%@ WebHandler Language="C#" Class="TELVAVIK.ListExtender.Example.Export" %>

namespace TELVAVIK.ListExtender.Example
{
    using System.Collections.Generic;
    using System.Web;

    using TELVAVIK.ListExtender;

    public class Product
    {
        public string Name { get; set; }
        public int Stock { get; set; }
        public decimal Price { get; set; }
    }

    /// <summary>
    /// Serves a small product list as a PDF download, or as CSV with ?format=csv.
    /// </summary>
    public class Export : IHttpHandler
    {
        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            var list = new List<Product>
            {
                new Product { Name = "Pen", Stock = 120, Price = 1.50m },
                new Product { Name = "Notebook", Stock = 45, Price = 3.20m },
                new Product { Name = "Stapler", Stock = 8, Price = 12.00m }
            };

            if (context.Request.QueryString["format"] == "csv")
            {
                context.Response.ContentType = "text/csv";
                context.Response.Write(list.ExportToCsv());
                return;
            }

            var layout = new PdfLayout();
            layout.Headers.Add(new PdfHeader { Text = "Stock list" });
            layout.Footers.Add(new PdfFooter { Text = "End of stock list" });
            list.ExportToPdf(layout);
        }
    }
}
