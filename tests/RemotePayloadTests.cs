/*
 * Checks that RemoteScanPayload, through Newtonsoft.Json, reads the camelCase JSON names the phone
 * sends and writes camelCase names in its answers.
 */
using System.Linq;
using MobileScanner.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MobileScanner.Tests
{
    public class RemotePayloadTests
    {
        [Fact]
        public void PhoneMessagesReadAndAnswersWriteTheNamesThePhoneUses()
        {
            // A qty of 3 becomes decimal 3 and templateId a long; each JSON name differs from its
            // property only in case.
            var print = JsonConvert.DeserializeObject<RemoteScanPayload>(
                "{\"type\":\"print_label_request\",\"barcode\":\"8901\",\"qty\":3,\"templateId\":7,\"printerName\":\"Zebra\"}");
            Assert.Equal("print_label_request", print.Type);
            Assert.Equal("8901", print.Barcode);
            Assert.Equal(3m, print.Qty);
            Assert.Equal(7L, print.TemplateId);
            Assert.Equal("Zebra", print.PrinterName);

            // An audit item may carry name or productName, and one without countedQty keeps the
            // decimal default 0.
            var audit = JsonConvert.DeserializeObject<RemoteScanPayload>(
                "{\"type\":\"audit_sync\",\"auditItems\":[{\"barcode\":\"A1\",\"countedQty\":2.5,\"name\":\"Tea\"},{\"barcode\":\"B2\",\"productName\":\"Sugar\"}]}");
            Assert.Equal(2, audit.AuditItems.Count);
            Assert.Equal(2.5m, audit.AuditItems[0].CountedQty);
            Assert.Equal("Tea", audit.AuditItems[0].Name);
            Assert.Equal("Sugar", audit.AuditItems[1].ProductName);
            Assert.Equal(0m, audit.AuditItems[1].CountedQty);

            // The answer is parsed back as a JObject so that the written names themselves are
            // checked, such as mrp for MRP and ackType for AckType.
            var answer = JObject.Parse(JsonConvert.SerializeObject(new RemoteScanPayload
            {
                Type = "lookup_response",
                AckType = "found",
                ProductName = "Tea 250g",
                MRP = 120m,
                CurrentStock = 4m,
                Templates = new[] { new TemplateDto { Id = 2, Name = "Small" } }.ToList()
            }));
            Assert.Equal("lookup_response", (string)answer["type"]);
            Assert.Equal("found", (string)answer["ackType"]);
            Assert.Equal("Tea 250g", (string)answer["productName"]);
            Assert.Equal(120m, (decimal)answer["mrp"]);
            Assert.Equal(4m, (decimal)answer["currentStock"]);
            // Nested TemplateDto entries are also written with camelCase id and name.
            Assert.Equal(2L, (long)answer["templates"][0]["id"]);
            Assert.Equal("Small", (string)answer["templates"][0]["name"]);
        }
    }
}
