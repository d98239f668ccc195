/*
 * Loads and saves three groups of kiosk settings (ad slideshow, receipt and kitchen-ticket layout,
 * shop details) from the shared config store. Each Load starts from the field defaults and
 * overrides only the keys that are present. Each Save loads the whole config dictionary,
 * overwrites only its own keys and writes the dictionary back through Store.SaveConfig. Flags are
 * stored as "1"/"0". AdSettings also clamps its numbers and normalizes the fit mode on load, so
 * stored values can be out of range until the next Load.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Management;
using System.Web;
using System.Web.Script.Serialization;
using System.IO;
using System.IO.Compression;
using System.Data.SQLite;

namespace BtPrintDemo {
// ---------------------------------------------------------------- Ad settings
// 临时页广告配置
// 本地落到 config.ini 的 AD_ENABLED / AD_IDLE_SECONDS / AD_INTERVAL_SECONDS / AD_FIT。
internal sealed class AdSettings {
  /// <summary>从本地 config.ini 读取广告设置（含 images 相对路径列表）</summary>
  public static AdSettings Load() {
      // Field initializers supply the defaults for keys that are missing or fail to parse, e.g. a
      // missing AD_INTERVAL_SECONDS leaves 8.
      var s = new AdSettings();
      var c = Store.LoadConfig();
      string v;
      if (c.TryGetValue("AD_ENABLED", out v)) s.Enabled = ParseBool(v, s.Enabled);
      if (c.TryGetValue("AD_CUSTOMER_DISPLAY_ENABLED", out v)) s.CustomerDisplayEnabled = ParseBool(v, s.CustomerDisplayEnabled);
      int n;
      if (c.TryGetValue("AD_IDLE_SECONDS", out v) && int.TryParse(v, out n)) s.IdleSeconds = n;
      if (c.TryGetValue("AD_INTERVAL_SECONDS", out v) && int.TryParse(v, out n)) s.IntervalSeconds = n;
      if (c.TryGetValue("AD_FIT", out v) && !string.IsNullOrEmpty(v)) s.FitMode = v.Trim().ToLowerInvariant();
      // Clamped after parsing so that config values are bounded too, e.g. AD_IDLE_SECONDS=5
      // becomes 10 and 7200 becomes 3600.
      s.IdleSeconds = Math.Max(10, Math.Min(3600, s.IdleSeconds));
      // The interval is kept within 2..300 seconds, so 0 becomes 2.
      s.IntervalSeconds = Math.Max(2, Math.Min(300, s.IntervalSeconds));
      // Any fit mode other than "cover", including a typo, falls back to "contain".
      if (s.FitMode != "cover") s.FitMode = "contain";
      // 本地缓存的 images（换行分隔相对路径）
      if (c.TryGetValue("AD_IMAGES", out v) && !string.IsNullOrEmpty(v)) {
          // CRLF and lone CR are turned into LF before splitting, so files edited on any platform
          // split the same way; blank lines are dropped.
          var parts = v.Replace("\r\n", "\n").Replace('\r', '\n').Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
          foreach (var p in parts) {
              var t = p.Trim();
              // Entries are trimmed and duplicates skipped, keeping the first occurrence and its
              // order.
              if (t.Length > 0 && !s.Images.Contains(t)) s.Images.Add(t);
          }
      }
      return s;
  }

  /// <summary>
  /// Accepts "1"/"0" or a case-insensitive "true"/"false"; anything else, such as "yes", returns
  /// the fallback.
  /// </summary>
  private static bool ParseBool(string value, bool fallback) {
      if (value == null) return fallback;
      var t = value.Trim();
      if (t == "1") return true;
      if (t == "0") return false;
      bool b;
      return bool.TryParse(t, out b) ? b : fallback;
  }

  /// <summary>把当前设置写入 config.ini</summary>
  public bool Save() {
      // Load the full dictionary first so that the written file keeps keys owned by other settings
      // classes.
      var c = Store.LoadConfig();
      c["AD_ENABLED"] = Enabled ? "1" : "0";
      c["AD_CUSTOMER_DISPLAY_ENABLED"] = CustomerDisplayEnabled ? "1" : "0";
      // Values are written unclamped; Load clamps them again on the next read.
      c["AD_IDLE_SECONDS"] = IdleSeconds.ToString();
      c["AD_INTERVAL_SECONDS"] = IntervalSeconds.ToString();
      c["AD_FIT"] = FitMode == "cover" ? "cover" : "contain";
      // 本地缓存的相对路径列表
      c["AD_IMAGES"] = string.Join("\n", Images.ToArray());
      return Store.SaveConfig(c);
  }

  /// <summary>相对路径转绝对路径（相对当前 exe）。</summary>
  public static string FullPath(string relPath) {
      if (string.IsNullOrEmpty(relPath)) return "";
      // Rooted paths are returned unchanged; only relative ones are resolved against the exe
      // directory.
      if (Path.IsPathRooted(relPath)) return relPath;
      return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relPath);
  }

  /// <summary>该相对路径的本地文件是否存在。</summary>
  public static bool Exists(string relPath) {
      // Any exception while building or checking the path yields false instead of propagating.
      try { return !string.IsNullOrEmpty(relPath) && File.Exists(FullPath(relPath)); }
      catch { return false; }
  }

  public bool Enabled = true;
  public bool CustomerDisplayEnabled = false;
  public int IdleSeconds = 60;
  public int IntervalSeconds = 8;
  public string FitMode = "contain";
  public List<string> Images = new List<string>();
}

// ===================================================================
//  Receipt / 小票配置：顾客小票 / 厨房制作单 的字段展示开关与页脚文案。
//  本地 config.ini 键名 RC_C_* / RC_K_*
// ===================================================================
public sealed class ReceiptConfig {
  /// <summary>读取本地 config.ini 中与小票/制作单相关的字段，未填用默认值兜底</summary>
  public static ReceiptConfig Load() {
      var r = new ReceiptConfig();
      // — 顾客小票
      r.CustTitle        = Store.Get("RC_C_TITLE", r.CustTitle);
      // Only the exact string "1" counts as true here, unlike AdSettings.ParseBool, so a stored
      // "true" reads as false.
      r.CustShowShop     = Store.Get("RC_C_SHOP",  "1") == "1";
      r.CustShowTable    = Store.Get("RC_C_TABLE", "1") == "1";
      r.CustShowOrderNo  = Store.Get("RC_C_NO",    "1") == "1";
      r.CustShowTime     = Store.Get("RC_C_TIME",  "1") == "1";
      r.CustShowPay      = Store.Get("RC_C_PAY",   "1") == "1";
      r.CustShowQty      = Store.Get("RC_C_QTY",   "1") == "1";
      // The QR code is the only customer receipt field that is off by default.
      r.CustShowQr       = Store.Get("RC_C_QR",    "0") == "1";
      r.CustFooter       = Store.Get("RC_C_FOOT",  r.CustFooter);

      // — 厨房制作单
      r.KitchenTitle     = Store.Get("RC_K_TITLE", r.KitchenTitle);
      r.KitchenShowTable = Store.Get("RC_K_TABLE", "1") == "1";
      r.KitchenShowTime  = Store.Get("RC_K_TIME",  "1") == "1";
      r.KitchenShowOrderNo = Store.Get("RC_K_NO",  "1") == "1";
      r.KitchenShowQty   = Store.Get("RC_K_QTY",   "1") == "1";
      r.KitchenFooter    = Store.Get("RC_K_FOOT",  "");
      return r;
  }

  /// <summary>把当前对象写到本地 config.ini（RC_ 前缀）</summary>
  public bool Save(out string error) {
      // Stays null on success; it is set only on the two failure paths below.
      error = null;
      try {
          var c = Store.LoadConfig();
          // 顾客小票
          c["RC_C_TITLE"] = CustTitle;
          c["RC_C_SHOP"]  = CustShowShop ? "1" : "0";
          c["RC_C_TABLE"] = CustShowTable ? "1" : "0";
          c["RC_C_NO"]    = CustShowOrderNo ? "1" : "0";
          c["RC_C_TIME"]  = CustShowTime ? "1" : "0";
          c["RC_C_PAY"]   = CustShowPay ? "1" : "0";
          c["RC_C_QTY"]   = CustShowQty ? "1" : "0";
          c["RC_C_QR"]    = CustShowQr ? "1" : "0";
          c["RC_C_FOOT"]  = CustFooter;
          // 厨房制作单
          c["RC_K_TITLE"] = KitchenTitle;
          c["RC_K_TABLE"] = KitchenShowTable ? "1" : "0";
          c["RC_K_TIME"]  = KitchenShowTime ? "1" : "0";
          c["RC_K_NO"]    = KitchenShowOrderNo ? "1" : "0";
          c["RC_K_QTY"]   = KitchenShowQty ? "1" : "0";
          c["RC_K_FOOT"]  = KitchenFooter;
          // A false return from SaveConfig gets a fixed message, and a thrown exception passes on
          // its own message.
          if (!Store.SaveConfig(c)) {
              error = "写入配置失败";
              return false;
          }
          return true;
      } catch (Exception ex) {
          error = ex.Message;
          return false;
      }
  }

  // — 顾客小票
  public string CustTitle = "欢迎光临";
  public bool CustShowShop = true;
  public bool CustShowTable = true;
  public bool CustShowOrderNo = true;
  public bool CustShowTime = true;
  public bool CustShowPay = true;
  public bool CustShowQty = true;
  public bool CustShowQr = false;
  public string CustFooter = "请凭小票至取餐台取餐";

  // — 厨房制作单
  public string KitchenTitle = "厨房制作单";
  public bool KitchenShowTable = true;
  public bool KitchenShowTime = true;
  public bool KitchenShowOrderNo = true;
  public bool KitchenShowQty = true;
  public string KitchenFooter = "";
}

// ===================================================================
//  shop 店铺信息
// ===================================================================
public sealed class ShopInfo {
  /// <summary>
  /// Placeholder defaults, used when the matching SHOP_* key is missing.
  /// </summary>
  public string Name = "XX 自助点餐";
  public string Sub  = "上海浦东店 01号机";
  public string Table = "A08";
  public string Phone = "";
  public string Address = "";
  public static ShopInfo Load() {
      var sh = new ShopInfo();
      sh.Name  = Store.Get("SHOP_NAME",  sh.Name);
      sh.Sub   = Store.Get("SHOP_SUB",   sh.Sub);
      sh.Table = Store.Get("SHOP_TABLE", sh.Table);
      // Phone and address default to empty rather than to a placeholder.
      sh.Phone   = Store.Get("SHOP_PHONE", "");
      sh.Address = Store.Get("SHOP_ADDR", "");
      return sh;
  }
  public bool Save(out string error) {
      error = null;
      try {
          var c = Store.LoadConfig();
          c["SHOP_NAME"]  = Name;
          c["SHOP_SUB"]   = Sub;
          c["SHOP_TABLE"] = Table;
          c["SHOP_PHONE"] = Phone;
          c["SHOP_ADDR"]  = Address;
          if (!Store.SaveConfig(c)) {
              error = "写入配置失败";
              return false;
          }
          return true;
      } catch (Exception ex) {
          error = ex.Message;
          return false;
      }
  }
}
}
