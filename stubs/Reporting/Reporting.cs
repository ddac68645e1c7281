// Stand-in for the reporting library that LabelPrintService and QRPairingWindow call; no registry serves it.
// A plain report engine and printer: a layout is text in which each [field] takes the value of that property of
// one DataSource row, each row makes one page, and a printer writes each page as one line to standard output.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DevExpress.Drawing.Printing;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.BarCode;

namespace DevExpress.Drawing
{
    public enum DXImageFormat { Png }

    public class DXMargins
    {
        /// <summary>
        /// The four margins are discarded in this stub; the DevExpress DXMargins keeps each of
        /// them.
        /// </summary>
        public DXMargins(int left, int right, int top, int bottom) { }
    }
}

namespace DevExpress.Drawing.Printing
{
    public enum DXPaperKind { Custom }
}

namespace DevExpress.XtraPrinting
{
    public class ImageExportOptions
    {
        public DevExpress.Drawing.DXImageFormat Format { get; set; }
    }
}

namespace DevExpress.XtraPrinting.BarCode
{
    public enum QRCodeCompactionMode { Byte }

    public enum QRCodeErrorCorrectionLevel { L }

    public enum QRCodeVersion { AutoVersion }

    public class QRCodeGenerator
    {
        public QRCodeCompactionMode CompactionMode { get; set; }
        public QRCodeErrorCorrectionLevel ErrorCorrectionLevel { get; set; }
        public QRCodeVersion Version { get; set; }
    }
}

namespace DevExpress.XtraReports.UI
{
    public class XRControl
    {
        public float WidthF { get; set; }
        public float HeightF { get; set; }
    }

    public class XRBarCode : XRControl
    {
        public QRCodeGenerator Symbology { get; set; }
        public bool AutoModule { get; set; }
        public bool ShowText { get; set; }
        public string Text { get; set; }
    }

    public class Band
    {
        public List<XRControl> Controls { get; } = new List<XRControl>();
    }

    public class DetailBand : Band { }

    public class XtraReport
    {
        private string _layout = "";

        internal List<string> Pages { get; } = new List<string>();

        public List<Band> Bands { get; } = new List<Band>();
        public object DataSource { get; set; }
        public DXPaperKind PaperKind { get; set; }
        public int PageWidth { get; set; }
        public int PageHeight { get; set; }
        public DevExpress.Drawing.DXMargins Margins { get; set; }

        public void LoadLayout(Stream stream)
        {
            using var reader = new StreamReader(stream);
            _layout = reader.ReadToEnd().Trim();
        }

        /// <summary>
        /// buildPagesInBackground is ignored and every page is built before the method returns,
        /// while in DevExpress true lets page building go on in the background.
        /// </summary>
        public void CreateDocument(bool buildPagesInBackground)
        {
            Pages.Clear();
            foreach (object row in DataSource as IEnumerable ?? new object[0])
            {
                Pages.Add(Regex.Replace(_layout, @"\[(\w+)\]", m =>
                {
                    var property = row.GetType().GetProperty(m.Groups[1].Value);
                    return property == null ? m.Value : Convert.ToString(property.GetValue(row), CultureInfo.InvariantCulture);
                }));
            }
        }

        public void ExportToImage(Stream stream, ImageExportOptions options)
        {
            // Unlike DevExpress, which exports the report's rendered pages, this stub writes only
            // the first barcode control's text as a QR PNG made with QRCoder, and it throws if
            // there is no barcode.
            var barcode = Bands.SelectMany(b => b.Controls).OfType<XRBarCode>().First();
            var level = (QRCoder.QRCodeGenerator.ECCLevel)Enum.Parse(typeof(QRCoder.QRCodeGenerator.ECCLevel), barcode.Symbology.ErrorCorrectionLevel.ToString());
            using var generator = new QRCoder.QRCodeGenerator();
            using var data = generator.CreateQrCode(barcode.Text, level);
            byte[] png = new QRCoder.PngByteQRCode(data).GetGraphic(10);
            stream.Write(png, 0, png.Length);
        }
    }

    public class ReportPrintTool
    {
        private readonly XtraReport _report;

        public ReportPrintTool(XtraReport report, bool ownsReport)
        {
            _report = report;
        }

        public void Print() => Print("default printer");

        public void Print(string printerName)
        {
            foreach (string page in _report.Pages)
            {
                Console.WriteLine("[" + printerName + "] " + page);
            }
        }
    }
}
