// Stand-in for the host program's library types that the plug-in reaches by reflection, by name: the stored
// reports, the company settings and the registration. Plain in-memory data that the start or a test fills.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace InventoryPlus.Library
{
    public class Report
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public string Layout { get; set; }
    }

    public class Utility
    {
        public static Utility Instance { get; } = new Utility();

        public List<Report> Reports { get; } = new List<Report>();

        public bool IsRegistered => true;

        public List<Report> GetReportCollectionByType(int type) => Reports.Where(r => r.Type == type).ToList();

        public Stream GetReportFile(long id)
        {
            string layout = Reports.FirstOrDefault(r => r.Id == id)?.Layout;
            return layout == null ? null : new MemoryStream(Encoding.UTF8.GetBytes(layout));
        }
    }

    public static class RegisterInventoryPlus
    {
        /// <summary>
        /// The subscription is never Premium here.
        /// </summary>
        public static string GetMembershipType() => "Standard";
    }

    public class CompanySettings
    {
        public string name { get; set; }
        public string phone { get; set; }
    }

    public class GlobalProperty
    {
        public static GlobalProperty Instance { get; } = new GlobalProperty();

        public CompanySettings CompanySettings { get; } = new CompanySettings();
    }
}
