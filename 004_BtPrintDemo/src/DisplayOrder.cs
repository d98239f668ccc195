using System.Collections.Generic;

namespace BtPrintDemo
{
    public sealed class DisplayOrder
    {
        public string OrderNo = "";
        public string PickupNo = "";
        public string Table = "";
        public string Status = "";
        public string Time = "";
        public string CalledAt = "";
        public int WaitSeconds;
        public List<DisplayOrderItem> Items = new List<DisplayOrderItem>();
    }

    public sealed class DisplayOrderItem
    {
        public string Name = "";
        public int Qty;
        public string Taste = "";
    }
}
