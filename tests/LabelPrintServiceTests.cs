/*
 * Checks LabelPrintService end to end against the stub host data and the stub printer. Each test
 * fills the reports, one item and the company settings, then calls the service. It compares the
 * lines the printer wrote to the console with the layout's fields filled in.
 */
using System;
using System.IO;
using System.Linq;
using InventoryPlus.Library;
using InventoryPlus.Service;
using Xunit;

namespace MobileScanner.Tests
{
    public class LabelPrintServiceTests
    {
        private const string Layout = "[name] | [barcode] | [rate] | [mrp] | [company] | [phone]";

        /// <summary>
        /// xUnit builds a new instance for each test, so the shared singletons are reset before
        /// every test. Report 6 has another type, report 7 a blank name and report 8 no layout, so
        /// each one tests the template filter.
        /// </summary>
        public LabelPrintServiceTests()
        {
            Utility.Instance.Reports.Clear();
            Utility.Instance.Reports.Add(new Report { Id = 5, Name = "Shelf", Type = 2, Layout = Layout });
            Utility.Instance.Reports.Add(new Report { Id = 6, Name = "Invoice", Type = 1, Layout = "[name]" });
            Utility.Instance.Reports.Add(new Report { Id = 7, Name = " ", Type = 2, Layout = "[name]" });
            Utility.Instance.Reports.Add(new Report { Id = 8, Name = "Empty", Type = 2 });
            ServiceFactory.Inventory.Items.Clear();
            ServiceFactory.Inventory.Items.Add(new Item { Id = 1, name = "Green Tea", barcode = "8901", selling_rate = 120m, mrp = 135m });
            GlobalProperty.Instance.CompanySettings.name = "Corner Store";
            GlobalProperty.Instance.CompanySettings.phone = "555-0100";
        }

        /// <summary>
        /// The stub printer writes to Console.Out, so output goes to a StringWriter during the call
        /// and is restored in finally even if the service throws. Each nonblank line is one printed
        /// page.
        /// </summary>
        private static (bool Printed, string[] Pages) Print(string barcode, long? templateId, string printerName, int quantity)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                bool printed = LabelPrintService.PrintLabels(barcode, templateId, printerName, quantity);
                return (printed, output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void TemplatesAreTheNamedLabelReports()
        {
            var templates = LabelPrintService.GetAvailableTemplates();

            // Only type-2 reports with a nonblank name are listed, in list order; report 8 is
            // listed even though it has no layout.
            Assert.Equal(new[] { "5 Shelf", "8 Empty" }, templates.Select(t => t.Id + " " + t.Name));
        }

        [Fact]
        public void PrintsEachLabelWithTheItemAndCompanyOnTheNamedPrinter()
        {
            var result = Print("8901", 5, "Zebra", 3);

            Assert.True(result.Printed);
            Assert.Equal(Enumerable.Repeat("[Zebra] Green Tea | 8901 | 120 | 135 | Corner Store | 555-0100", 3), result.Pages);
        }

        [Fact]
        public void QuantityIsClampedTo1Through500()
        {
            // A quantity of 0 rises to one page and 1000 falls to 500.
            Assert.Single(Print("8901", 5, "Zebra", 0).Pages);
            Assert.Equal(500, Print("8901", 5, "Zebra", 1000).Pages.Length);
        }

        [Fact]
        public void MissingTemplatePrinterAndItemFallBack()
        {
            // With no template the layout of report 5 is used, and a null printer becomes the
            // stub's default. An unknown barcode prints as Product (999) with rate and mrp 0.
            var result = Print("999", null, null, 1);

            Assert.True(result.Printed);
            Assert.Equal(new[] { "[default printer] Product (999) | 999 | 0 | 0 | Corner Store | 555-0100" }, result.Pages);

            // An item that is found by barcode but has no name falls back to the same Product
            // (barcode) text, with its zero rates.
            ServiceFactory.Inventory.Items.Add(new Item { Id = 2, barcode = "8902" });
            Assert.Equal(new[] { "[Zebra] Product (8902) | 8902 | 0 | 0 | Corner Store | 555-0100" }, Print("8902", 5, "Zebra", 1).Pages);
        }

        [Fact]
        public void BlankBarcodeAndTemplateWithoutLayoutPrintNothing()
        {
            Assert.False(Print(" ", 5, "Zebra", 1).Printed);
            var result = Print("8901", 8, "Zebra", 1);
            Assert.False(result.Printed);
            Assert.Empty(result.Pages);
        }
    }
}
