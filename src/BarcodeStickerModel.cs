/*
 * Holds one sticker's printed values. LabelPrintService fills one per copy, each with Count 1, and
 * hands the list to the report as its data.
 */
namespace MobileScanner
{
    public class BarcodeStickerModel
    {
        public string name { get; set; }
        public string barcode { get; set; }
        public decimal rate { get; set; }
        public decimal mrp { get; set; }
        public string company { get; set; }
        public string phone { get; set; }
        public int Count { get; set; }
    }
}
