// Stand-in for the host program's start: it does the host's part for the plug-in and no more. It fills the
// in-memory data, composes MobileScannerPlugin through MEF from MobileScanner.dll, writes each barcode that the
// plug-in raises to standard output and shows the plug-in's view. Runs on Windows only (WPF, WebView2).
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Windows;
using InventoryPlus.Library;
using InventoryPlus.Service;
using InventoryPlusPlugIn;

namespace InventoryPlus
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var app = new Application();

            Utility.Instance.Reports.Add(new Report { Id = 1, Name = "Shelf label", Type = 2, Layout = "[name] | [barcode] | Rate [rate] | MRP [mrp] | [company] [phone]" });
            ServiceFactory.Inventory.Units.Add(new Unit { Id = 1, symbol = "Pcs" });
            ServiceFactory.Inventory.Items.Add(new Item { Id = 1, name = "Green Tea", packing = "250g", barcode = "8901234567890", code = "GT250", selling_rate = 120m, mrp = 135m, rack = "A1", unit = 1, stock = 40m });
            ServiceFactory.Inventory.Items.Add(new Item { Id = 2, name = "Brown Sugar", packing = "1kg", barcode = "8909876543210", code = "BS1", alias = "sugar", selling_rate = 60m, mrp = 65m, rack = "B3", unit = 1, stock = 12m });
            GlobalProperty.Instance.CompanySettings.name = "Corner Store";
            GlobalProperty.Instance.CompanySettings.phone = "555-0100";

            var container = new CompositionContainer(new AssemblyCatalog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MobileScanner.dll")));
            var plugin = container.GetExportedValue<IVisualPlugin>();
            plugin.RaisePluginEvent += (sender, e) => Console.WriteLine("Barcode: " + ((IDictionary<string, object>)e.param)["Barcode"]);

            var window = (Window)plugin.GetView();
            window.Closed += (sender, e) =>
            {
                ((IDisposable)plugin).Dispose();
                app.Shutdown();
            };
            app.Run(window);
        }
    }
}
