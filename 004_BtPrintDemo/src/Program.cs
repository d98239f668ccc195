/*
 * Starts a customer display application. Main either runs a one-shot discovery test that writes
 * its result to a log file and exits, or stores an optional server address and opens the display
 * form. A small dialog collects a terminal server address, with English or Chinese captions. A
 * static voice player builds a list of pickup-number audio clips for a few languages and plays
 * them in sequence, where each clip's end or failure starts the next one.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Media;

namespace BtPrintDemo
{
    internal sealed class ServerDialog : Form
    {
        private TextBox _txt;

        public string ServerUrl
        {
            get { return _txt.Text.Trim().TrimEnd('/'); }
        }

        public ServerDialog(string current, bool english)
        {
            Text = english ? "Connect to Terminal Server" : "连接终端服务器";
            ClientSize = new Size(520, 170);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;

            Label label = new Label();
            label.Text = english ? "Enter the terminal IP or full address:" : "请输入终端机 IP 或完整地址：";
            label.Left = 20;
            label.Top = 18;
            label.Width = 460;

            _txt = new TextBox();
            _txt.Left = 20;
            _txt.Top = 46;
            _txt.Width = 460;
            _txt.Text = string.IsNullOrEmpty(current) ? "http://192.168.1.20:8080" : current;

            Button ok = new Button();
            ok.Text = english ? "Connect" : "连接";
            ok.Left = 280;
            ok.Top = 100;
            ok.Width = 95;
            ok.DialogResult = DialogResult.OK;

            Button cancel = new Button();
            cancel.Text = english ? "Cancel" : "取消";
            cancel.Left = 385;
            cancel.Top = 100;
            cancel.Width = 95;
            cancel.DialogResult = DialogResult.Cancel;

            Controls.Add(label);
            Controls.Add(_txt);
            Controls.Add(ok);
            Controls.Add(cancel);
            // Enter and Escape close the dialog with OK or Cancel through the buttons'
            // DialogResult values.
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }

    internal static class CustomerDisplayProgram
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // The flag must be the first argument. The log defaults to discover-test.log beside
            // the executable and gets NOT_FOUND when discovery returns null or empty. No window is
            // shown in this mode.
            if (args.Length > 0 && args[0] == "--discover-test")
            {
                string logPath = args.Length > 1 ? args[1] :
                    Path.Combine(Application.StartupPath, "discover-test.log");
                string found = CustomerDisplayForm.DiscoverOnce();
                File.WriteAllText(logPath, string.IsNullOrEmpty(found) ? "NOT_FOUND" : found, Encoding.UTF8);
                return;
            }
            // Any first argument other than --windowed, including --server, keeps fullscreen mode.
            bool fullscreen = !(args.Length > 0 && args[0] == "--windowed");
            if (args.Length > 1 && args[0] == "--server")
            {
                try
                {
                    // Saves the address to display-server.txt beside the executable. A failed
                    // write is ignored so the display still starts.
                    File.WriteAllText(Path.Combine(Application.StartupPath, "display-server.txt"), args[1]);
                }
                catch {}
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new CustomerDisplayForm(fullscreen));
        }
    }

    internal static class VoicePackPlayer
    {
        private static MediaPlayer _player;
        private static Queue<string> _files;
        private static string _current;
        private static double _volume = 1.0;
        /// <summary>
        /// Only these two-letter codes are accepted, compared without regard to case.
        /// </summary>
        private static readonly HashSet<string> Languages = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ja", "ko", "ar", "es", "fr", "de"
        };

        public static void SetVolume(int percent)
        {
            // Clamps to 0..100 and scales to the player's 0..1 range, so 150 gives 1.0 and 40
            // gives 0.4. The value is kept for players created later.
            _volume = Math.Max(0, Math.Min(100, percent)) / 100.0;
            try
            {
                if (_player != null)
                    _player.Volume = _volume;
            }
            catch { }
        }

        public static bool TryPlayPickup(string pickupNo, string voiceLanguage)
        {
            string code = LanguageCode(voiceLanguage);
            if (code.Length == 0)
                return false;

            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web", "voicepacks");
            List<string> files = new List<string>();
            Add(files, dir, code, "intro");
            string value = (pickupNo ?? "").ToLowerInvariant();
            // Only ASCII letters and digits produce clips, so "A-12" queues intro, a, 1, 2, outro.
            foreach (char ch in value)
            {
                if ((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'z'))
                    Add(files, dir, code, ch.ToString());
            }
            Add(files, dir, code, "outro");
            // Two files means only intro and outro, because the number had no usable characters.
            if (files.Count < 3)
                return false;
            foreach (string file in files)
            {
                // One missing clip cancels the whole announcement before anything plays.
                if (!File.Exists(file))
                    return false;
            }

            // Ends any running announcement first so two sequences never overlap.
            Stop();
            _files = new Queue<string>(files);
            PlayNext();
            return true;
        }

        public static void Stop()
        {
            try
            {
                if (_player != null)
                {
                    _player.Stop();
                    _player.Close();
                }
            }
            catch { }
            // State is cleared even when Stop or Close threw.
            _player = null;
            _files = null;
            _current = null;
        }

        private static void PlayNext()
        {
            // An empty queue ends the sequence and releases the player.
            if (_files == null || _files.Count == 0)
            {
                Stop();
                return;
            }
            try
            {
                _current = _files.Dequeue();
                MediaPlayer player = new MediaPlayer();
                // Both ending and failing advance the queue, so one bad clip does not halt the
                // announcement.
                player.MediaEnded += delegate { PlayNext(); };
                player.MediaFailed += delegate { PlayNext(); };
                player.Volume = _volume;
                player.Open(new Uri(_current, UriKind.Absolute));
                player.Play();
                _player = player;
            }
            catch
            {
                // A clip that throws while opening is skipped. The recursion stops once the queue
                // is empty.
                PlayNext();
            }
        }

        private static void Add(List<string> list, string dir, string code, string key)
        {
            // Builds names like pickup_ja_7.mp3.
            list.Add(Path.Combine(dir, "pickup_" + code + "_" + key + ".mp3"));
        }

        private static string LanguageCode(string language)
        {
            string value = (language ?? "").Trim().ToLowerInvariant();
            if (value.Length < 2)
                return "";
            // Only the first two characters count, so "ja-JP" maps to "ja", while "english" gives
            // "en", which is not in the set and yields an empty code.
            string code = value.Substring(0, 2);
            return Languages.Contains(code) ? code : "";
        }
    }
}
