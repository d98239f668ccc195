/*
 * Holds one license plan's name, length in days, three prices and two free-related flags, with no
 * behavior.
 */
namespace BtPrintDemo
{
    // 授权计划数据结构（含首次 / 续费价格）。
    public sealed class LicensePlanInfo
    {
        public string Name = "";
        public int Days;
        public decimal Price;
        public decimal FirstPrice;
        public decimal RenewPrice;
        public bool FirstFreeAvailable;
        public bool AutoFree;
    }
}
