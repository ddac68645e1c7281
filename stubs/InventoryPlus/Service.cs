// Stand-in for the host program's inventory services that the plug-in reaches by reflection, by name: one
// in-memory list of items, with their units and stock, that the start or a test fills.
using System.Collections.Generic;
using System.Linq;

namespace InventoryPlus.Service
{
    public class Item
    {
        public long Id { get; set; }
        public string name { get; set; }
        public string packing { get; set; }
        public string barcode { get; set; }
        public string code { get; set; }
        public string alias { get; set; }
        public decimal selling_rate { get; set; }
        public decimal mrp { get; set; }
        public string rack { get; set; }
        public long unit { get; set; }
        public decimal stock { get; set; }
    }

    public class Unit
    {
        public long Id { get; set; }
        public string symbol { get; set; }
    }

    public class InventoryService
    {
        public List<Item> Items { get; } = new List<Item>();

        public List<Unit> Units { get; } = new List<Unit>();

        public List<Item> GetAllItems(bool activeOnly) => Items;

        public Unit GetUnitTypeById(long id) => Units.FirstOrDefault(u => u.Id == id);
    }

    public static class ServiceFactory
    {
        public static InventoryService Inventory { get; } = new InventoryService();
    }

    public class DALManager
    {
        public static DALManager Instance { get; } = new DALManager();

        public Item GetItemByBarcode(string barcode) => ServiceFactory.Inventory.Items.FirstOrDefault(i => i.barcode == barcode);

        public decimal GetStockByQty(long branchId, Item item, string locationFilter) => item.stock;
    }
}

namespace Business.Data.Common
{
    public class GlobalProperty
    {
        public static GlobalProperty Instance { get; } = new GlobalProperty();

        public long BranchId { get; set; } = 1;
    }
}
