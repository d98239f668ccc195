/*
 * Runs two cloud tasks for the main form: publishing the local menu and categories together with
 * the shop info on a background task, and printing incoming cloud orders before acknowledging each
 * one. Results come back to the UI through Ui and CloudStatus.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Management;
using System.Web;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Data.SQLite;

namespace BtPrintDemo {
public sealed partial class MainForm : Form {
  /// <summary>Publish local catalog to cloud</summary>
  private void BtnLocalMenuToCloudClick(object sender, EventArgs e) {
      // Copied on the UI thread so that the background publish works on a snapshot.
      List<Dish> menu = new List<Dish>(_menu);
      // Snapshot the categories on the UI thread so later edits to _categories do not reach the
      // background publish.
      List<string> cats = new List<string>(_categories);
      ShopInfo shop = ShopInfo.Load();
      RunAsync(delegate {
          try {
              int count;
              CloudOrderService.PublishMenu(
                  menu,
                  cats,
                  shop,
                  out count);
              // The status update is marshalled back to the UI thread.
              Ui(delegate {
                  CloudStatus(string.Format(
                      Lang.Tr("菜单发布成功，共 {0} 个菜品。", "Menu published successfully: {0} dishes."),
                      count), false);
              });
          } catch (Exception ex) {
              Ui(delegate { CloudStatus(Lang.Tr("菜单发布失败：", "Menu publish failed: ") + ex.Message, true); });
          }
      });
  }

  /// <summary>Print received cloud orders, then ACK.</summary>
  private void ProcessCloudOrders(List<CloudOrder> orders) {
      foreach (CloudOrder o in orders) {
          // Orders whose id is already recorded are skipped, so repeated deliveries print once.
          if (_cloudPrinted.Contains(o.id)) continue;
          string pickupNo;
          string msg = PrintCloudOrder(o, out pickupNo);
          // The id is recorded and saved before the ack, so a failed ack does not trigger a
          // reprint here.
          _cloudPrinted.Add(o.id);
          SaveCloudPrinted();
          string oid = o.id;
          // The status is "failed" only when the print message contains the print-error text.
          string ackStatus = msg.IndexOf("打印异常", StringComparison.OrdinalIgnoreCase) >= 0
              ? "failed"
              : "printed";
          RunAsync(
              delegate {
                  try {
                      // Ack errors are swallowed.
                      CloudOrderService.Ack(oid, ackStatus, msg, pickupNo);
                  } catch { }
              }
          );
          CloudStatus(Lang.Tr("已接收并打印订单：", "Order received and printed: ") + o.id + "\n" + msg, false);
      }
  }
}
}
