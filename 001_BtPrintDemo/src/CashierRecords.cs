/*
 * Plain data holders for the cashier side: a logged-in session whose role defaults to cashier, a
 * shift record, and the outcome of placing an order with its total, order number and pickup
 * number.
 */
using System;
using System.Data.SQLite;

namespace BtPrintDemo
{
    public sealed class CashierSession
    {
        public long StaffId;
        public string Token = "";
        public string Username = "";
        public string DisplayName = "";
        public string Role = "cashier";
    }

    public sealed class CashierShift
    {
        public long Id;
        public DateTime OpenedAt;
        public string CashierName = "";
        public string Status = "";
    }

    public sealed class CashierOrderResult
    {
        public bool Ok;
        public decimal Total;
        public string OrderNo = "";
        public string PickupNo = "";
        public string Message = "";
    }
}
