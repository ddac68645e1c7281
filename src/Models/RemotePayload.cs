/*
 * Defines JSON data shapes that Newtonsoft.Json maps through the JsonProperty key names.
 * RemoteScanPayload is one flat message with a Type string beside optional fields. It can nest
 * lists of AuditItemDto and TemplateDto entries.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MobileScanner.Models
{
    public class RemoteScanPayload
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// Nullable, so a message without a paused key reads as null rather than false.
        /// </summary>
        [JsonProperty("paused")]
        public bool? Paused { get; set; }

        [JsonProperty("barcode")]
        public string? Barcode { get; set; }

        /// <summary>
        /// Decimal keeps fractional quantities exact. Like the other nullable fields, it is null
        /// when the key is absent.
        /// </summary>
        [JsonProperty("qty")]
        public decimal? Qty { get; set; }

        [JsonProperty("format")]
        public string? Format { get; set; }

        [JsonProperty("timestamp")]
        public long? Timestamp { get; set; }

        [JsonProperty("ackType")]
        public string? AckType { get; set; }

        [JsonProperty("productName")]
        public string? ProductName { get; set; }

        [JsonProperty("price")]
        public decimal? Price { get; set; }

        [JsonProperty("mrp")]
        public decimal? MRP { get; set; }

        [JsonProperty("currentStock")]
        public decimal? CurrentStock { get; set; }

        [JsonProperty("rackLocation")]
        public string? RackLocation { get; set; }

        [JsonProperty("unitName")]
        public string? UnitName { get; set; }

        [JsonProperty("batchNumber")]
        public string? BatchNumber { get; set; }

        /// <summary>
        /// Dates stay as raw text; nothing here parses or checks their format.
        /// </summary>
        [JsonProperty("mfgDate")]
        public string? MfgDate { get; set; }

        [JsonProperty("expiryDate")]
        public string? ExpiryDate { get; set; }

        [JsonProperty("auditItems")]
        public List<AuditItemDto>? AuditItems { get; set; }

        [JsonProperty("printerName")]
        public string? PrinterName { get; set; }

        [JsonProperty("templateId")]
        public long? TemplateId { get; set; }

        [JsonProperty("templateName")]
        public string? TemplateName { get; set; }

        [JsonProperty("templates")]
        public List<TemplateDto>? Templates { get; set; }

        [JsonProperty("message")]
        public string? Message { get; set; }
    }

    public class AuditItemDto
    {
        [JsonProperty("barcode")]
        public string? Barcode { get; set; }

        [JsonProperty("productName")]
        public string? ProductName { get; set; }

        /// <summary>
        /// Both productName and name are mapped, so either key in the JSON fills its own property.
        /// </summary>
        [JsonProperty("name")]
        public string? Name { get; set; }

        /// <summary>
        /// Not nullable: an item without a countedQty key deserializes with 0.
        /// </summary>
        [JsonProperty("countedQty")]
        public decimal CountedQty { get; set; }

        [JsonProperty("systemStock")]
        public decimal? SystemStock { get; set; }
    }

    public class TemplateDto
    {
        /// <summary>
        /// Not nullable, so an entry without an id key reads as 0.
        /// </summary>
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("name")]
        public string? Name { get; set; }
    }
}
