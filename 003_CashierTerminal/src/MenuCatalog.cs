/*
 * Holds a dish's menu data and a cart line that pairs a dish with a quantity and a chosen taste.
 */
namespace CashierTerminal {
internal sealed class DishItem {
    public string Name = "";
    public string Category = "";
    public string Desc = "";
    public decimal Price;
    public string Tastes = "";
    public string ImagePath = "";
    public int Stock = -1;
    public bool ShowWhenSoldOut;
}
internal sealed class CartLine {
    public DishItem Dish;
    public int Qty = 1;
    public string Taste = "";
    /// <summary>
    /// Computed on each read and needs Dish to be non-null, for example a 12.50 price times 3 gives
    /// 37.50.
    /// </summary>
    public decimal Amount { get { return Dish.Price * Qty; } }
}
}
