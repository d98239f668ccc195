using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;

namespace BtPrintDemo
{
    /// <summary>
    /// 商品图片自检：逐个菜品检查 ImagePath 能否找到文件、能否读成图片（与菜品卡同一读图方式）。
    /// </summary>
    public static class ImageTest
    {
        public static string Run()
        {
            Store.EnsureInitialData();
            List<Dish> menu = new List<Dish>(MenuData.All());
            List<string> cats = new List<string>(MenuData.Categories);
            Store.LoadMenu(menu, cats);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("商品图片自检  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("程序目录 = " + AppDomain.CurrentDomain.BaseDirectory);
            int withImage = 0, ok = 0;
            foreach (Dish d in menu)
            {
                string path = d.ImagePath;
                if (string.IsNullOrEmpty(path)) { sb.AppendLine(d.Name + "  : 未设置图片"); continue; }
                withImage++;
                string full = Path.IsPathRooted(path) ? path : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
                if (!File.Exists(full)) { sb.AppendLine(d.Name + "  : " + path + "  !! 文件不存在 (" + full + ")"); continue; }
                using (Image img = DishCard.LoadImage(path, 480))
                {
                    if (img == null) { sb.AppendLine(d.Name + "  : " + path + "  !! 无法读取为图片"); continue; }
                    ok++;
                    sb.AppendLine(d.Name + "  : " + path + "  OK " + img.Width + "x" + img.Height);
                }
            }
            sb.AppendLine();
            sb.AppendLine("结论：菜品 " + menu.Count + " 道，设置了图片 " + withImage + " 道，能正常显示 " + ok + " 道"
                + (ok == withImage ? "  OK" : "  !! " + (withImage - ok) + " 道图片有问题"));
            return sb.ToString();
        }
    }
}
