/*
 * Prints barcode labels by finding another assembly's types by name at runtime and calling them
 * through reflection. GetAvailableTemplates lists report templates and GetInstalledPrinters lists
 * printer names. PrintLabels looks up the item and company details, builds one sticker row per
 * copy and picks a template, using the first available one when none is given. It then loads that
 * template's layout into a DevExpress report and prints. Every failure is logged and becomes an
 * empty list or false, not an exception.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using NLog;

namespace MobileScanner
{
    public static class LabelPrintService
    {
        /// <summary>
        /// One logger shared by all three static methods; each catch block writes here instead of
        /// rethrowing.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Asks the Utility singleton for its report collection and turns each entry into a
        /// TemplateItem. If anything throws partway through, the items already added are still
        /// returned, so the result can be partial or empty.
        /// </summary>
        public static List<TemplateItem> GetAvailableTemplates()
        {
            var templates = new List<TemplateItem>();
            try
            {
                // Type.GetType with an assembly-qualified name returns null when that assembly
                // cannot be resolved. The fallback searches every loaded assembly by full name and
                // takes the first match.
                Type? utilityType = Type.GetType("InventoryPlus.Library.Utility, InventoryPlus")
                    ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("InventoryPlus.Library.Utility")).FirstOrDefault(t => t != null);

                if (utilityType != null)
                {
                    var instanceProp = utilityType.GetProperty("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    var instance = instanceProp?.GetValue(null);
                    // The int[] signature selects the single-int overload, so an overload with
                    // other parameters is never chosen by mistake.
                    var getMethod = utilityType.GetMethod("GetReportCollectionByType", new[] { typeof(int) });

                    if (instance != null && getMethod != null)
                    {
                        var collection = getMethod.Invoke(instance, new object[] { 2 }) as System.Collections.IEnumerable;
                        if (collection != null)
                        {
                            foreach (var item in collection)
                            {
                                var idProp = item.GetType().GetProperty("Id");
                                // DisplayName is preferred, and Name is used only when the entry
                                // type has no DisplayName property.
                                var nameProp = item.GetType().GetProperty("DisplayName") ?? item.GetType().GetProperty("Name");

                                if (idProp != null && nameProp != null)
                                {
                                    // Convert.ToInt64 turns a null Id into 0 and throws on
                                    // non-numeric values. Because the catch sits outside the loop,
                                    // such a throw ends the enumeration.
                                    long id = Convert.ToInt64(idProp.GetValue(item));
                                    string name = Convert.ToString(nameProp.GetValue(item)) ?? "";
                                    // Entries with a blank name are skipped, even when they have a
                                    // valid Id.
                                    if (!string.IsNullOrWhiteSpace(name))
                                    {
                                        templates.Add(new TemplateItem { Id = id, Name = name });
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error getting label templates");
            }
            return templates;
        }

        /// <summary>
        /// Returns printer names in the order the system reports them. These are the names
        /// PrintLabels accepts as printerName. On failure the names gathered so far are returned.
        /// </summary>
        public static List<string> GetInstalledPrinters()
        {
            var list = new List<string>();
            try
            {
                foreach (string printer in PrinterSettings.InstalledPrinters)
                {
                    list.Add(printer);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error getting installed printers");
            }
            return list;
        }

        /// <summary>
        /// Returns true only after a template stream was found and a Print call returned without
        /// throwing. An empty barcode, a missing template stream or any exception gives false.
        /// </summary>
        public static bool PrintLabels(string barcode, long? templateId, string? printerName, int quantity)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(barcode))
                {
                    _logger.Warn("PrintLabels called with empty barcode");
                    return false;
                }

                // Clamps the copy count. For example, 0 or -3 becomes 1, and 750 becomes 500, so
                // at most 500 rows are built.
                if (quantity <= 0) quantity = 1;
                if (quantity > 500) quantity = 500; // Safety cap

                // These defaults are printed if the lookups below fail or find nothing. The name
                // becomes "Product (<barcode>)", rate and MRP become 0, and company and phone are
                // empty.
                string itemName = "Product (" + barcode + ")";
                string itemBarcode = barcode;
                decimal itemRate = 0;
                decimal itemMrp = 0;
                string company = "";
                string phone = "";

                // This inner try means a failed item or company lookup only leaves the defaults in
                // place; it does not abort printing.
                try
                {
                    Type? dalType = Type.GetType("InventoryPlus.Service.DALManager, InventoryPlus")
                        ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("InventoryPlus.Service.DALManager")).FirstOrDefault(t => t != null);

                    if (dalType != null)
                    {
                        var instanceProp = dalType.GetProperty("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                        var instance = instanceProp?.GetValue(null);
                        var method = dalType.GetMethod("GetItemByBarcode", new[] { typeof(string) });

                        // If Instance is missing and GetItemByBarcode is an instance method,
                        // Invoke throws. The inner catch then keeps the defaults.
                        if (method != null)
                        {
                            // The lookup uses the trimmed barcode, while itemBarcode falls back to
                            // the caller's text as given.
                            var itemDetail = method.Invoke(instance, new object[] { barcode.Trim() });
                            if (itemDetail != null)
                            {
                                // Each property is read by its lower-case name. A missing property
                                // or a null value falls through ?? to the current default.
                                // Convert.ToDecimal throws on non-numeric values, which also lands
                                // in the inner catch.
                                itemName = Convert.ToString(itemDetail.GetType().GetProperty("name")?.GetValue(itemDetail) ?? itemName);
                                itemBarcode = Convert.ToString(itemDetail.GetType().GetProperty("barcode")?.GetValue(itemDetail) ?? itemBarcode);
                                // The source's selling_rate becomes the sticker's rate.
                                itemRate = Convert.ToDecimal(itemDetail.GetType().GetProperty("selling_rate")?.GetValue(itemDetail) ?? 0m);
                                itemMrp = Convert.ToDecimal(itemDetail.GetType().GetProperty("mrp")?.GetValue(itemDetail) ?? 0m);
                            }
                        }
                    }

                    Type? gpType = Type.GetType("InventoryPlus.Library.GlobalProperty, InventoryPlus")
                        ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("InventoryPlus.Library.GlobalProperty")).FirstOrDefault(t => t != null);

                    if (gpType != null)
                    {
                        var instanceProp = gpType.GetProperty("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                        var instance = instanceProp?.GetValue(null);
                        // CompanySettings is read from the instance's runtime type, so a null
                        // Instance simply leaves company and phone empty.
                        var configProp = instance?.GetType().GetProperty("CompanySettings");
                        var config = configProp?.GetValue(instance);
                        if (config != null)
                        {
                            // Convert.ToString of a null object gives an empty string, so a
                            // missing name or phone property prints as blank, not null.
                            company = Convert.ToString(config.GetType().GetProperty("name")?.GetValue(config));
                            phone = Convert.ToString(config.GetType().GetProperty("phone")?.GetValue(config));
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "Could not fetch dynamic item details for printing");
                }

                // One identical row per copy, each with Count 1. A layout that prints one label
                // per data row therefore produces quantity labels.
                var models = new List<BarcodeStickerModel>();
                for (int i = 0; i < quantity; i++)
                {
                    models.Add(new BarcodeStickerModel
                    {
                        name = itemName,
                        barcode = itemBarcode,
                        rate = itemRate,
                        mrp = itemMrp,
                        company = company,
                        phone = phone,
                        Count = 1
                    });
                }

                // A null or non-positive templateId falls back to the first listed template. For
                // example, null with templates [7, 3] gives 7. With no templates it stays 0 and is
                // still passed to GetReportFile.
                long actualTemplateId = templateId ?? 0;
                if (actualTemplateId <= 0)
                {
                    var available = GetAvailableTemplates();
                    if (available.Count > 0)
                    {
                        actualTemplateId = available[0].Id;
                    }
                }

                System.IO.Stream? reportStream = null;
                Type? utilityType = Type.GetType("InventoryPlus.Library.Utility, InventoryPlus")
                    ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("InventoryPlus.Library.Utility")).FirstOrDefault(t => t != null);

                if (utilityType != null)
                {
                    var instanceProp = utilityType.GetProperty("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    var instance = instanceProp?.GetValue(null);
                    // The result must actually be a Stream; anything else becomes null through
                    // "as" and ends in the false return below.
                    var getMethod = utilityType.GetMethod("GetReportFile", new[] { typeof(long) });
                    reportStream = getMethod?.Invoke(instance, new object[] { actualTemplateId }) as System.IO.Stream;
                }

                if (reportStream == null)
                {
                    _logger.Warn("Report stream not found for template ID: {0}", actualTemplateId);
                    return false;
                }

                var xtraReport = new DevExpress.XtraReports.UI.XtraReport();
                // The layout is loaded before DataSource is set, and the document is created only
                // after both, so the sticker rows are bound to the loaded layout.
                xtraReport.LoadLayout(reportStream);
                xtraReport.DataSource = models;
                xtraReport.CreateDocument(true);

                var printTool = new DevExpress.XtraReports.UI.ReportPrintTool(xtraReport, false);
                // A named printer is used when given; otherwise Print() with no argument sends the
                // job to the default printer.
                if (!string.IsNullOrWhiteSpace(printerName))
                {
                    printTool.Print(printerName);
                }
                else
                {
                    printTool.Print();
                }

                _logger.Info("Printed {0} labels for '{1}'", quantity, itemName);
                return true;
            }
            catch (Exception ex)
            {
                // Catches anything not handled earlier, including report loading and printing
                // errors, so callers only ever see false.
                _logger.Error(ex, "Failed to print labels for barcode {0}", barcode);
                return false;
            }
        }
    }

    /// <summary>
    /// Id is what callers pass back to PrintLabels as templateId; Name is the text shown for it.
    /// </summary>
    public class TemplateItem
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }
}
