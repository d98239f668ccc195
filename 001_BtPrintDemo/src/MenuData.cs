using System.Collections.Generic;

namespace BtPrintDemo
{
    /// <summary>
    /// 内置默认菜单：首次运行时由 Store.EnsureInitialData 存入菜单库，之后以库为准。
    /// 每次调用都返回新对象，调用方可以随意修改。
    /// </summary>
    public static class MenuData
    {
        /// <summary>第一个“热销”也是没有分类时的回落分类。</summary>
        public static IEnumerable<string> Categories
        {
            get { return new string[] { "热销", "家常菜", "主食", "饮品" }; }
        }

        public static List<Dish> All()
        {
            List<Dish> list = new List<Dish>();
            list.Add(Make("宫保鸡丁", "热销", 38m, "鸡丁、花生、干辣椒爆炒，香辣微甜", Dish.DefaultSpiceTastes(false), true));
            list.Add(Make("鱼香肉丝", "热销", 32m, "酸甜微辣，下饭首选", "", true));
            list.Add(Make("番茄炒蛋", "家常菜", 26m, "新鲜番茄配土鸡蛋", "", false));
            list.Add(Make("红烧牛肉面", "主食", 28m, "大块牛肉，浓汤手工面", Dish.DefaultSpiceTastes(false), false));
            list.Add(Make("酸梅汤", "饮品", 8m, "冰镇解腻", "", false));
            list.Add(Make("扬州炒饭", "主食", 22m, "虾仁、火腿、鸡蛋粒粒分明", "", false));
            Store.ApplyTints(list);
            return list;
        }

        static Dish Make(string name, string cat, decimal price, string desc, string tastes, bool hot)
        {
            Dish d = new Dish();
            d.Name = name; d.Category = cat; d.Price = price; d.Desc = desc; d.Tastes = tastes; d.Hot = hot;
            return d;
        }
    }
}
