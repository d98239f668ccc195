namespace BtPrintDemo
{
    /// <summary>购物车一行：同一菜品、同一口味合并为一行。</summary>
    public sealed class CartLine
    {
        public Dish Dish;
        public int Qty = 1;
        public string Taste = "";
        public decimal Amount { get { return Dish.Price * Qty; } }
    }
}
