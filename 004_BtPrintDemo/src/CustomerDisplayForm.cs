/*
 * Runs a customer pickup board that finds an order server on the local network, polls its queue
 * and draws ready and waiting orders. Discovery sends a UDP broadcast and falls back to a server
 * URL saved beside the executable. It runs when the form loads and again when "Search Again" is
 * pressed. The chosen URL in _server is what both timers use. Every 2 seconds PollQueue fetches
 * /api/queue, applies the language, sound and restart settings in the reply, replaces the two
 * order lists, announces newly ready pickup numbers once, and repaints. OnPaint only reads those
 * lists. Every 10 seconds a heartbeat is posted on a pool thread, and SetStatus marshals its
 * status text back to the UI thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BtPrintDemo
{
    /// <summary>
    /// Borderless form that draws every order itself in OnPaint. Its only child controls are the
    /// status label and two buttons in the top bar.
    /// </summary>
    public sealed class CustomerDisplayForm : Form
    {
        /// <summary>
        /// Shared by GetJson on the UI thread and by PostHeartbeat on pool threads.
        /// </summary>
        private readonly JavaScriptSerializer _js = new JavaScriptSerializer();
        /// <summary>
        /// A WinForms timer, so PollQueue and its blocking HTTP request run on the UI thread,
        /// bounded by the 2500 ms timeouts set in GetJson.
        /// </summary>
        private readonly Timer _poll = new Timer();
        private readonly Timer _heartbeat = new Timer();
        /// <summary>
        /// One-shot delay whose Interval is set by HandleRestartSignal. Its Tick restarts the whole
        /// application.
        /// </summary>
        private readonly Timer _restartDelay = new Timer();
        /// <summary>
        /// Set once a restart is scheduled, so later polls skip restart handling. Nothing clears
        /// it, because the process is replaced.
        /// </summary>
        private bool _restartScheduled;
        /// <summary>
        /// Base URL of the server. Discovery stores it with any trailing slash removed. While it is
        /// empty, PollQueue and PostHeartbeat return at once.
        /// </summary>
        private string _server = "";
        private string _clientId = "";
        private string _lastStatus = "正在搜索终端服务器...";
        /// <summary>
        /// Language code, replaced by the server's "lang" value on each successful poll. L, En and
        /// the spoken phrase all read it.
        /// </summary>
        private string _lang = "zh";
        /// <summary>
        /// Locale handed to the voice pack. It falls back to I18n.VoiceLocale(_lang) when the
        /// server sends none.
        /// </summary>
        private string _voiceLang = "zh-CN";
        /// <summary>
        /// Both sound settings are updated by ApplyDisplaySound. Speech happens only when sound is
        /// enabled and the volume is above 0. The volume is kept within 0..100.
        /// </summary>
        private bool _soundEnabled = true;
        private int _displayVolume = 100;
        private bool _connected = false;
        /// <summary>
        /// Both lists are replaced as a whole on each successful poll and are only read by the
        /// drawing methods.
        /// </summary>
        private List<DisplayOrder> _ready = new List<DisplayOrder>();
        private List<DisplayOrder> _waiting = new List<DisplayOrder>();
        /// <summary>
        /// Keys of the form "pickupNo|calledAt" that have already been announced. The set is pruned
        /// to the keys still in the ready list, so a number that is called again with a new
        /// calledAt is announced again.
        /// </summary>
        private HashSet<string> _spoken = new HashSet<string>();
        private Label _status;
        private Button _reconnect;
        private Button _manual;

        public CustomerDisplayForm(bool fullscreen)
        {
            Text = "顾客排队大屏";
            // At this point _manual and _reconnect are still null, so only the title and layout
            // direction change. The button texts follow on the first successful poll.
            ApplyLanguage();
            BackColor = Color.FromArgb(13, 17, 23);
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            if (fullscreen)
            {
                WindowState = FormWindowState.Maximized;
                TopMost = true;
            }
            else
            {
                ClientSize = new Size(1280, 720);
            }
            // Loaded before the timers start, so every heartbeat carries the same id.
            _clientId = LoadClientId();

            // The height of 78 must match topH in OnPaint, which places the order panels directly
            // below this bar.
            Panel top = new Panel();
            top.Dock = DockStyle.Top;
            top.Height = 78;
            top.BackColor = Color.FromArgb(20, 27, 38);
            Controls.Add(top);

            _status = new Label();
            _status.AutoSize = false;
            _status.Dock = DockStyle.Fill;
            _status.ForeColor = Color.White;
            _status.Font = new Font("Microsoft YaHei UI", 18, FontStyle.Bold);
            _status.TextAlign = ContentAlignment.MiddleLeft;
            _status.Padding = new Padding(28, 0, 0, 0);
            top.Controls.Add(_status);

            Panel buttonPanel = new Panel();
            buttonPanel.Dock = DockStyle.Right;
            buttonPanel.Width = 390;
            buttonPanel.BackColor = Color.Transparent;
            top.Controls.Add(buttonPanel);
            // BringToFront puts the button panel above the filled status label in z-order, so the
            // buttons stay visible and clickable.
            buttonPanel.BringToFront();

            // Two 170-wide buttons, at x 10 and x 195, fit inside the 390-wide panel. A y of 14
            // with height 50 centres them in the 78-high bar.
            _manual = MakeButton("手动连接", 10, 14, 170);
            _manual.Click += delegate { ManualConnect(); };
            buttonPanel.Controls.Add(_manual);

            _reconnect = MakeButton("重新搜索", 195, 14, 170);
            // Only reruns discovery. The timers keep running, so until a new server is found,
            // polling continues against the current _server.
            _reconnect.Click += delegate { DiscoverAndConnect(); };
            buttonPanel.Controls.Add(_reconnect);

            _poll.Interval = 2000;
            _poll.Tick += delegate { PollQueue(); };
            _heartbeat.Interval = 10000;
            _heartbeat.Tick += delegate { SendHeartbeat(); };

            // Stopping the timer before Application.Restart keeps it from ticking again while the
            // form closes.
            _restartDelay.Tick += delegate
            {
                _restartDelay.Stop();
                Application.Restart();
            };

            // Discovery runs on a pool thread, so early poll ticks usually find _server empty and
            // return until discovery assigns it.
            Load += delegate
            {
                DiscoverAndConnect();
                _poll.Start();
                _heartbeat.Start();
            };
            FormClosing += delegate
            {
                _poll.Stop();
                _heartbeat.Stop();
                _restartDelay.Stop();
                VoicePackPlayer.Stop();
            };
        }

        /// <summary>
        /// True only for the exact code "en". ManualConnect passes it to ServerDialog.
        /// </summary>
        private bool En
        {
            get { return _lang == "en"; }
        }

        /// <summary>
        /// Picks the Chinese or English text for the current _lang through I18n.T.
        /// </summary>
        private string L(string zh, string en)
        {
            return I18n.T(_lang, zh, en);
        }

        /// <summary>
        /// Maps the five known Chinese status strings to English before I18n.T chooses between
        /// them. For example, "请取餐" becomes "Ready". Any other status is used unchanged as both
        /// texts.
        /// </summary>
        private string LocalizeStatus(string value)
        {
            string en = value;
            if (value == "制作中") en = "Preparing";
            else if (value == "请取餐") en = "Ready";
            else if (value == "等候中") en = "Waiting";
            else if (value == "已取餐") en = "Picked up";
            else if (value == "已取消") en = "Cancelled";
            return I18n.T(_lang, value, en);
        }

        /// <summary>
        /// Called on every poll. Errors are swallowed, and the RightToLeft switch has its own try,
        /// so a failure there still lets the button texts update.
        /// </summary>
        private void ApplyLanguage()
        {
            try
            {
                Text = L("顾客排队大屏", "Customer Pickup Display");
                try { RightToLeft = I18n.IsRtl(_lang) ? RightToLeft.Yes : RightToLeft.No; } catch { }
                if (_manual != null) _manual.Text = L("手动连接", "Connect Manually");
                if (_reconnect != null) _reconnect.Text = L("重新搜索", "Search Again");
            }
            catch { }
        }

        /// <summary>
        /// Every button is 50 high, flat and white on dark blue. Only the text, position and width
        /// vary.
        /// </summary>
        private Button MakeButton(string text, int x, int y, int w)
        {
            Button b = new Button();
            b.Text = text;
            b.Left = x;
            b.Top = y;
            b.Width = w;
            b.Height = 50;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Color.FromArgb(90, 110, 140);
            b.BackColor = Color.FromArgb(34, 46, 64);
            b.ForeColor = Color.White;
            b.Font = new Font("Microsoft YaHei UI", 12, FontStyle.Bold);
            return b;
        }

        /// <summary>
        /// Builds an id that stays the same across runs. An existing id file wins. Otherwise the id
        /// is the machine name plus the MAC address of the first active interface, and it is
        /// written back to the file. For example, machine "POS1" with MAC "00155D010203" gives
        /// "POS1-00155D010203".
        /// </summary>
        private string LoadClientId()
        {
            string file = Path.Combine(Application.StartupPath, "display-client-id.txt");
            try
            {
                if (File.Exists(file)) return File.ReadAllText(file).Trim();
            }
            catch { }
            string mac = "";
            try
            {
                foreach (System.Net.NetworkInformation.NetworkInterface n in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    // The first interface that is up and reports a non-empty address wins, in the
                    // order GetAllNetworkInterfaces returns them.
                    if (n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up && n.GetPhysicalAddress().ToString().Length > 0)
                    {
                        mac = n.GetPhysicalAddress().ToString();
                        break;
                    }
                }
            }
            catch { }
            // With no MAC, the id uses the first 12 of the 32 hex digits of a new GUID. If the
            // file write below fails, the next run produces a different id.
            string id = Environment.MachineName + "-" + (mac.Length > 0 ? mac : Guid.NewGuid().ToString("N").Substring(0, 12));
            try { File.WriteAllText(file, id); } catch { }
            return id;
        }

        /// <summary>
        /// Called from both pool threads and the UI thread. The fields are set directly, but the
        /// label is only changed on the UI thread, through BeginInvoke when needed. The text gets
        /// an online or offline suffix. For example, "Terminal server connected    Terminal server:
        /// Online" is shown in green.
        /// </summary>
        private void SetStatus(string text, bool online)
        {
            _connected = online;
            _lastStatus = text;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(delegate
                {
                    _status.Text = text + (online ? L("    终端服务器：在线", "    Terminal server: Online") : L("    终端服务器：离线", "    Terminal server: Offline"));
                    _status.ForeColor = online ? Color.FromArgb(105, 230, 140) : Color.FromArgb(255, 120, 120);
                    Invalidate();
                }));
            }
            else
            {
                _status.Text = text + (online ? L("    终端服务器：在线", "    Terminal server: Online") : L("    终端服务器：离线", "    Terminal server: Offline"));
                _status.ForeColor = online ? Color.FromArgb(105, 230, 140) : Color.FromArgb(255, 120, 120);
                Invalidate();
            }
        }

        /// <summary>
        /// Must start on the UI thread, because the label is set directly here. The network work
        /// runs on a pool thread. If neither discovery nor the saved file yields a URL, _server is
        /// left unchanged and the status goes offline.
        /// </summary>
        private void DiscoverAndConnect()
        {
            _status.Text = L("正在搜索同一局域网内的终端服务器...", "Searching for the terminal server on this LAN...");
            _status.ForeColor = Color.FromArgb(255, 204, 90);
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                string found = DiscoverServer();
                if (string.IsNullOrEmpty(found)) found = LoadSavedServer();
                if (string.IsNullOrEmpty(found))
                {
                    SetStatus(L("未找到终端服务器，请手动连接", "Terminal server not found. Please connect manually."), false);
                    return;
                }
                // Trimming the slash lets paths such as "/api/queue" be appended without producing
                // a double slash.
                _server = found.TrimEnd('/');
                SaveServer(_server);
                // Shows the status as online before any request has succeeded. The poll that
                // follows then sets the real state.
                SetStatus(L("正在连接 ", "Connecting to ") + _server, true);
                // PollQueue touches the form's lists and controls, so it is marshalled to the UI
                // thread. The heartbeat already queues its own pool work.
                BeginInvoke(new Action(PollQueue));
                SendHeartbeat();
            });
        }

        private string DiscoverServer()
        {
            return DiscoverOnce();
        }

        public static string DiscoverOnce()
        {
            UdpClient client = null;
            try
            {
                JavaScriptSerializer js = new JavaScriptSerializer();
                client = new UdpClient();
                client.EnableBroadcast = true;
                client.Client.ReceiveTimeout = 3500;
                byte[] query = Encoding.UTF8.GetBytes("ORDER_KIOSK_DISCOVER");
                client.Send(query, query.Length, new IPEndPoint(IPAddress.Broadcast, 19091));
                // A placeholder endpoint. Receive replaces it with the sender's address.
                IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                byte[] data = client.Receive(ref remote);
                Dictionary<string, object> info = js.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data));
                string ip = Convert.ToString(info["ip"]);
                string port = Convert.ToString(info["port"]);
                return "http://" + ip + ":" + port;
            }
            catch { return ""; }
            finally { if (client != null) client.Close(); }
        }

        /// <summary>
        /// Path of the saved server URL, beside the executable.
        /// </summary>
        private string SavedFile
        {
            get { return Path.Combine(Application.StartupPath, "display-server.txt"); }
        }

        /// <summary>
        /// Returns "" when the file is missing or cannot be read, so the caller treats it as no
        /// saved server.
        /// </summary>
        private string LoadSavedServer()
        {
            try { return File.Exists(SavedFile) ? File.ReadAllText(SavedFile).Trim() : ""; }
            catch { return ""; }
        }

        private void SaveServer(string s)
        {
            try { File.WriteAllText(SavedFile, s); }
            catch { }
        }

        /// <summary>
        /// Cancelling the dialog leaves everything unchanged. On OK the URL is used exactly as the
        /// dialog returns it, unlike discovery, which trims a trailing slash. The URL is saved, and
        /// then polled at once on the UI thread.
        /// </summary>
        private void ManualConnect()
        {
            using (ServerDialog dlg = new ServerDialog(_server, En))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                _server = dlg.ServerUrl;
                SaveServer(_server);
                SetStatus(L("正在连接 ", "Connecting to ") + _server, true);
                PollQueue();
                SendHeartbeat();
            }
        }

        /// <summary>
        /// Throws on network failure, timeout, an error HTTP status or JSON that is not an object.
        /// PollQueue catches all of these. Both timeouts are 2500 ms.
        /// </summary>
        private Dictionary<string, object> GetJson(string path)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(_server + path);
            req.Timeout = 2500;
            req.ReadWriteTimeout = 2500;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                return _js.Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
            }
        }

        /// <summary>
        /// Runs on a pool thread. A successful post changes nothing on screen, while any failure
        /// marks the status offline.
        /// </summary>
        private void PostHeartbeat()
        {
            if (string.IsNullOrEmpty(_server)) return;
            try
            {
                Dictionary<string, object> body = new Dictionary<string, object>();
                body["id"] = _clientId;
                body["type"] = "customer-display";
                body["name"] = Environment.MachineName;
                body["ip"] = LocalIp();
                body["version"] = "1.0";
                string json = _js.Serialize(body);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(_server + "/api/client/heartbeat");
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.Timeout = 2500;
                byte[] data = Encoding.UTF8.GetBytes(json);
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                // The response body is ignored. Disposing the response releases the connection.
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) { }
            }
            catch
            {
                SetStatus(L("终端服务器已断开", "Terminal server disconnected"), false);
            }
        }

        /// <summary>
        /// Posts the heartbeat on a pool thread so the caller, often the UI timer, is not blocked
        /// by the request.
        /// </summary>
        private void SendHeartbeat()
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate { PostHeartbeat(); });
        }

        private string LocalIp()
        {
            try
            {
                foreach (System.Net.NetworkInformation.NetworkInterface n in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    foreach (System.Net.NetworkInformation.UnicastIPAddressInformation ip in n.GetIPProperties().UnicastAddresses)
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip.Address) && ip.Address.ToString().StartsWith("192.")) return ip.Address.ToString();
                }
            }
            catch { }
            return "127.0.0.1";
        }

        /// <summary>
        /// The order of steps matters. The restart signal and sound settings come first. The
        /// language must be set before ApplyLanguage runs and before any phrase is built. Then the
        /// lists are replaced, new ready orders announced, stale keys pruned, and the status set. A
        /// failed request leaves the previous lists on screen.
        /// </summary>
        private void PollQueue()
        {
            if (string.IsNullOrEmpty(_server)) return;
            try
            {
                Dictionary<string, object> j = GetJson("/api/queue");
                HandleRestartSignal(j);
                ApplyDisplaySound(j);
                string serverLang = Str(j, "lang");
                // An empty or missing "lang" keeps the current language.
                if (!string.IsNullOrEmpty(serverLang)) _lang = I18n.Normalize(serverLang);
                _voiceLang = Str(j, "voiceLang");
                if (string.IsNullOrEmpty(_voiceLang)) _voiceLang = I18n.VoiceLocale(_lang);
                ApplyLanguage();
                _ready = ParseList(j.ContainsKey("ready") ? j["ready"] : null);
                _waiting = ParseList(j.ContainsKey("waiting") ? j["waiting"] : null);
                // Collects the keys of every ready order before announcing, so the pruning below
                // knows which keys are still shown.
                HashSet<string> current = new HashSet<string>();
                foreach (DisplayOrder o in _ready)
                {
                    current.Add(o.PickupNo + "|" + o.CalledAt);
                }
                foreach (DisplayOrder o in _ready)
                {
                    string speakKey = o.PickupNo + "|" + o.CalledAt;
                    // For example, pickup "A12" with calledAt t1 is announced on the first poll
                    // that shows it and skipped on later polls. If it returns with calledAt t2,
                    // that new key is announced.
                    if (!_spoken.Contains(speakKey))
                    {
                        // The key is recorded even when sound is off, so turning sound on later
                        // does not replay orders already on the board.
                        _spoken.Add(speakKey);
                        string phrase;
                        // Languages not listed here, including "zh", get the Chinese phrase.
                        if (_lang == "ja") phrase = "受取番号 " + o.PickupNo + " のお客様、商品をお受け取りください。";
                        else if (_lang == "ko") phrase = "픽업 번호 " + o.PickupNo + " 고객님, 음식을 수령해 주세요.";
                        else if (_lang == "ar") phrase = "يرجى من العميل رقم " + o.PickupNo + " استلام طلبه.";
                        else if (_lang == "es") phrase = "Cliente número " + o.PickupNo + ", recoja su pedido.";
                        else if (_lang == "fr") phrase = "Client numéro " + o.PickupNo + ", veuillez récupérer votre commande.";
                        else if (_lang == "de") phrase = "Kunde Nummer " + o.PickupNo + ", bitte holen Sie Ihre Bestellung ab.";
                        else if (_lang == "en") phrase = "Pickup number " + o.PickupNo + ". Please collect your order.";
                        else phrase = "请 " + o.PickupNo + " 号顾客取餐";
                        if (_soundEnabled && _displayVolume > 0)
                        {
                            // The voice pack is tried first. SAPI text-to-speech reads the
                            // localised phrase only when TryPlayPickup returns false.
                            if (!VoicePackPlayer.TryPlayPickup(o.PickupNo, _voiceLang))
                                Speak(phrase, _displayVolume);
                        }
                    }
                }
                // Removal happens after the loop, because changing a HashSet during foreach
                // throws.
                List<string> old = new List<string>();
                foreach (string key in _spoken)
                {
                    if (!current.Contains(key)) old.Add(key);
                }
                foreach (string key in old)
                {
                    _spoken.Remove(key);
                }
                SetStatus(L("终端服务器连接正常", "Terminal server connected"), true);
                Invalidate();
            }
            catch
            {
                SetStatus(L("终端服务器已断开，正在重试", "Terminal server disconnected. Retrying..."), false);
            }
        }

        /// <summary>
        /// JavaScriptSerializer returns JSON arrays as ArrayList and objects as
        /// Dictionary&lt;string, object&gt;. Anything else gives an empty list, and entries that
        /// are not objects are skipped. Numeric fields go through Str and int.TryParse. For
        /// example, "2" becomes 2, while "2.5" or a missing value becomes 0.
        /// </summary>
        private List<DisplayOrder> ParseList(object obj)
        {
            List<DisplayOrder> list = new List<DisplayOrder>();
            ArrayList arr = obj as ArrayList;
            if (arr == null) return list;
            foreach (object it in arr)
            {
                Dictionary<string, object> m = it as Dictionary<string, object>;
                if (m == null) continue;
                DisplayOrder o = new DisplayOrder();
                o.OrderNo = Str(m, "orderNo");
                o.PickupNo = Str(m, "pickupNo");
                o.Table = Str(m, "table");
                o.Status = Str(m, "status");
                o.Time = Str(m, "time");
                o.CalledAt = Str(m, "calledAt");
                int ws; int.TryParse(Str(m, "waitSeconds"), out ws); o.WaitSeconds = ws;
                ArrayList items = m.ContainsKey("items") ? m["items"] as ArrayList : null;
                if (items != null)
                {
                    foreach (object it2 in items)
                    {
                        Dictionary<string, object> im = it2 as Dictionary<string, object>;
                        if (im == null) continue;
                        DisplayOrderItem di = new DisplayOrderItem();
                        di.Name = Str(im, "name");
                        int qty; int.TryParse(Str(im, "qty"), out qty); di.Qty = qty;
                        di.Taste = Str(im, "taste");
                        o.Items.Add(di);
                    }
                }
                list.Add(o);
            }
            return list;
        }

        /// <summary>
        /// The token lives under LocalApplicationData, not beside the executable. Each time it is
        /// read, the directory is created, which does nothing when it already exists.
        /// </summary>
        private static string RestartTokenFile
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelfOrdering");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "display-language-restart.token");
            }
        }

        /// <summary>
        /// The token persists across runs. A restart happens only when the token changes from a
        /// stored non-empty one, so the first token ever seen is just recorded. Delay = max(2200,
        /// restartAt − now + 900) ms, with restartAt in Unix milliseconds. For example, restartAt =
        /// now + 5000 gives 5900 ms. A missing restartAt parses as 0, which gives 2200 ms.
        /// </summary>
        private void HandleRestartSignal(Dictionary<string, object> j)
        {
            if (_restartScheduled) return;
            string token = Str(j, "restartToken").Trim();
            if (token.Length == 0) return;
            long restartAt;
            long.TryParse(Str(j, "restartAt"), out restartAt);
            string lastToken = "";
            try { if (File.Exists(RestartTokenFile)) lastToken = File.ReadAllText(RestartTokenFile).Trim(); }
            catch { }
            if (lastToken == token) return;
            // The token is written before the restart is scheduled, so the restarted process finds
            // it and does not restart again.
            try { File.WriteAllText(RestartTokenFile, token, Encoding.UTF8); } catch { }
            if (lastToken.Length == 0) return;

            _restartScheduled = true;
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long delayMs = Math.Max(2200, restartAt - nowMs + 900);
            // The clamp keeps a far-future restartAt from overflowing the int Interval.
            _restartDelay.Interval = (int)Math.Min(int.MaxValue, delayMs);
            SetStatus(L("语言已更新，顾客大屏正在重启…", "Language updated. Customer display is restarting..."), false);
            _restartDelay.Start();
        }

        private void ApplyDisplaySound(Dictionary<string, object> j)
        {
            // 兼容旧服务端：缺少字段时保留客户端当前设置，避免误静音。
            bool enabled = _soundEnabled;
            object value;
            if (j != null && j.TryGetValue("displaySoundEnabled", out value) && value != null)
            {
                // A JSON boolean is used as is. Otherwise only "0", "false", "off" or "no", in any
                // case, disable sound. Any other text, such as "1" or "yes", enables it.
                if (value is bool) enabled = (bool)value;
                else
                {
                    string s = Convert.ToString(value).Trim().ToLowerInvariant();
                    enabled = !(s == "0" || s == "false" || s == "off" || s == "no");
                }
            }
            int volume = _displayVolume;
            // A value that does not parse as an integer, such as 75.5, sets the volume to 0.
            if (j != null && j.TryGetValue("displayVolume", out value) && value != null) int.TryParse(Convert.ToString(value), out volume);
            // Clamping keeps the volume in 0..100. For example, 150 becomes 100 and −5 becomes 0.
            volume = Math.Max(0, Math.Min(100, volume));
            bool changed = enabled != _soundEnabled || volume != _displayVolume;
            _soundEnabled = enabled;
            _displayVolume = volume;
            VoicePackPlayer.SetVolume(volume);
            // Playback is stopped only on the poll where sound becomes off or silent, not on every
            // poll while it stays that way.
            if (changed && (!enabled || volume <= 0)) VoicePackPlayer.Stop();
        }

        /// <summary>
        /// A null dictionary, a missing key or a null value all give "". Any other value goes
        /// through Convert.ToString, so a bool becomes "True" or "False".
        /// </summary>
        private static string Str(Dictionary<string, object> m, string key)
        {
            object v;
            return m != null && m.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : "";
        }

        /// <summary>
        /// Creates the SAPI voice late-bound from its ProgID and returns quietly when SAPI is not
        /// registered. Speak with flag 0 blocks its own pool thread until the text is spoken, so
        /// each announcement uses a separate voice and thread.
        /// </summary>
        private static void Speak(string text, int volume)
        {
            try
            {
                System.Threading.ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        Type t = Type.GetTypeFromProgID("SAPI.SpVoice");
                        if (t == null) return;
                        object voice = Activator.CreateInstance(t);
                        int safeVolume = Math.Max(0, Math.Min(100, volume));
                        t.InvokeMember("Volume", System.Reflection.BindingFlags.SetProperty, null, voice, new object[] { safeVolume });
                        t.InvokeMember("Speak", System.Reflection.BindingFlags.InvokeMethod, null, voice, new object[] { text, 0 });
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// The left column is 36% of the width, and the right column gets the rest minus three
        /// margins. At 1280×720, left is 460 wide starting at x 22, and right is 754 wide starting
        /// at x 504. Both are 546 high, from y 100 to 646, between the 78-high top bar and the
        /// 52-high footer.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            int topH = 78;
            int bottomH = 52;
            int margin = 22;
            int leftW = (int)(ClientSize.Width * 0.36);
            int rightW = ClientSize.Width - leftW - margin * 3;
            Rectangle left = new Rectangle(margin, topH + margin, leftW, ClientSize.Height - topH - bottomH - margin * 2);
            Rectangle right = new Rectangle(left.Right + margin, topH + margin, rightW, ClientSize.Height - topH - bottomH - margin * 2);
            using (SolidBrush b = new SolidBrush(Color.FromArgb(20, 26, 35))) g.FillRectangle(b, left);
            using (SolidBrush b = new SolidBrush(Color.FromArgb(20, 26, 35))) g.FillRectangle(b, right);
            DrawPanel(g, left, L("请取餐", "READY FOR PICKUP"), Color.FromArgb(72, 220, 120));
            DrawPanel(g, right, L("等候中", "PREPARING"), Color.FromArgb(255, 198, 75));
            DrawReady(g, left);
            DrawWaiting(g, right);
            // A footer strip that matches bottomH, with a fixed hint line drawn on it.
            using (SolidBrush b = new SolidBrush(Color.FromArgb(7, 10, 15))) g.FillRectangle(b, 0, ClientSize.Height - bottomH, ClientSize.Width, bottomH);
            using (Font f = new Font("Microsoft YaHei UI", 16, FontStyle.Bold))
            using (SolidBrush b = new SolidBrush(Color.FromArgb(185, 195, 210)))
                g.DrawString(L("请凭小票上的取餐号取餐 · 终端服务器在线时页面自动刷新", "Use the pickup number on your receipt · This screen refreshes automatically"), f, b, new PointF(28, ClientSize.Height - bottomH + 14));
        }

        /// <summary>
        /// Draws only the coloured title. OnPaint has already filled the panel background.
        /// </summary>
        private void DrawPanel(Graphics g, Rectangle r, string title, Color color)
        {
            using (Font f = new Font("Microsoft YaHei UI", 22, FontStyle.Bold))
            using (SolidBrush b = new SolidBrush(color))
                g.DrawString(title, f, b, new PointF(r.Left + 18, r.Top + 14));
        }

        /// <summary>
        /// Draws 150-high cards with 12-pixel gaps, starting 64 pixels below the panel top. Drawing
        /// stops at the first card that would pass 10 pixels above the bottom. At 1280×720 that is
        /// two cards, at y 164 and 326, because a third would end at 638, past 636.
        /// </summary>
        private void DrawReady(Graphics g, Rectangle r)
        {
            int y = r.Top + 64;
            int h = 150;
            int gap = 12;
            // With no ready orders, a placeholder line is drawn instead of cards.
            if (_ready.Count == 0) { DrawEmpty(g, r, L("暂无取餐订单", "No pickup orders yet")); return; }
            foreach (DisplayOrder o in _ready)
            {
                if (y + h > r.Bottom - 10) break;
                Rectangle card = new Rectangle(r.Left + 16, y, r.Width - 32, h);
                using (System.Drawing.Drawing2D.LinearGradientBrush b = new System.Drawing.Drawing2D.LinearGradientBrush(card, Color.FromArgb(38, 155, 82), Color.FromArgb(56, 205, 112), 45))
                    g.FillRectangle(b, card);
                using (Font f = new Font("Arial", 54, FontStyle.Bold))
                using (SolidBrush b = new SolidBrush(Color.White))
                    g.DrawString(o.PickupNo, f, b, new PointF(card.Left + 22, card.Top + 20));
                using (Font f = new Font("Microsoft YaHei UI", 16, FontStyle.Bold))
                using (SolidBrush b = new SolidBrush(Color.White))
                    g.DrawString(L("桌号 ", "Table ") + (o.Table == "" ? "-" : o.Table), f, b, new PointF(card.Left + 25, card.Top + 104));
                y += h + gap;
            }
        }

        /// <summary>
        /// Uses the same rule as DrawReady with 112-high cards and 10-pixel gaps. At 1280×720,
        /// three cards fit, at y 164, 286 and 408. A fourth at y 530 would end at 642, past 636, so
        /// later orders are not drawn.
        /// </summary>
        private void DrawWaiting(Graphics g, Rectangle r)
        {
            int y = r.Top + 64;
            int h = 112;
            int gap = 10;
            if (_waiting.Count == 0) { DrawEmpty(g, r, L("暂无等候订单", "No orders preparing")); return; }
            foreach (DisplayOrder o in _waiting)
            {
                if (y + h > r.Bottom - 10) break;
                Rectangle card = new Rectangle(r.Left + 16, y, r.Width - 32, h);
                // Orders whose status is exactly "制作中" get an amber fill and border. Every other
                // status gets blue-grey.
                using (SolidBrush b = new SolidBrush(o.Status == "制作中" ? Color.FromArgb(72, 56, 30) : Color.FromArgb(38, 49, 65))) g.FillRectangle(b, card);
                using (Pen p = new Pen(o.Status == "制作中" ? Color.FromArgb(255, 176, 65) : Color.FromArgb(56, 72, 94), 2)) g.DrawRectangle(p, card);
                using (Font f = new Font("Arial", 38, FontStyle.Bold))
                using (SolidBrush b = new SolidBrush(Color.White))
                    g.DrawString(o.PickupNo, f, b, new PointF(card.Left + 20, card.Top + 12));
                // Items are joined as "name×qty" separated by two spaces. Text longer than 42
                // characters is cut to its first 42 characters plus "...".
                string itemsText = "";
                foreach (DisplayOrderItem it in o.Items)
                {
                    if (itemsText.Length > 0) itemsText += "  ";
                    itemsText += it.Name + "×" + it.Qty;
                }
                if (itemsText.Length > 42) itemsText = itemsText.Substring(0, 42) + "...";
                using (Font f = new Font("Microsoft YaHei UI", 15, FontStyle.Regular))
                using (SolidBrush b = new SolidBrush(Color.FromArgb(205, 215, 230)))
                    g.DrawString(itemsText, f, b, new PointF(card.Left + 210, card.Top + 18));
                using (Font f = new Font("Microsoft YaHei UI", 13, FontStyle.Regular))
                using (SolidBrush b = new SolidBrush(Color.FromArgb(150, 165, 185)))
                    g.DrawString(L("桌号 ", "Table ") + (o.Table == "" ? "-" : o.Table) + " · " + LocalizeStatus(o.Status), f, b, new PointF(card.Left + 210, card.Top + 62));
                y += h + gap;
            }
        }

        /// <summary>
        /// Placeholder text for an empty panel, drawn at a fixed offset below the panel title.
        /// </summary>
        private void DrawEmpty(Graphics g, Rectangle r, string text)
        {
            using (Font f = new Font("Microsoft YaHei UI", 20, FontStyle.Regular))
            using (SolidBrush b = new SolidBrush(Color.FromArgb(100, 115, 135)))
                g.DrawString(text, f, b, new PointF(r.Left + 30, r.Top + 110));
        }

    }
}
