/*
 * Data holders with no behaviour for an order and its line items. The property names are
 * lower-case and are kept as written.
 */
using System.Collections.Generic;
using System.Management;
using System.Web.Script.Serialization;

namespace BtPrintDemo
{
    /// <summary>
    /// One ordered line: item id, name, unit price, quantity and a taste text.
    /// </summary>
    internal sealed class CloudOrderItem
    {
        public string id { get; set; }
        public string name { get; set; }
        public decimal price { get; set; }
        public int qty { get; set; }
        public string taste { get; set; }
    }

    /// <summary>
    /// An order header with its line items. Status, payment, print and time fields are all plain
    /// strings, so no format is enforced on them.
    /// </summary>
    internal sealed class CloudOrder
    {
        public string id { get; set; }
        public string deviceId { get; set; }
        public string storeName { get; set; }
        public string orderType { get; set; }
        public string tableNo { get; set; }
        public string deliveryAddress { get; set; }
        public decimal total { get; set; }
        public string status { get; set; }
        public string paymentMode { get; set; }
        public string printStatus { get; set; }
        public string pickupNo { get; set; }
        public string printMessage { get; set; }
        public string createdAt { get; set; }
        public string paidAt { get; set; }
        public List<CloudOrderItem> items { get; set; }
    }
}
