/*
 * Plays spoken prompts on thread-pool threads. The payment prompt plays a chime, then a
 * per-language WAV from web/voicepacks with up to two attempts, then falls back to SAPI
 * text-to-speech, and last to a system sound. Speak late-binds SAPI.SpVoice through COM, picks the
 * best-scoring installed English or Chinese voice, and speaks SSML, falling back to plain text.
 * SAY_VOLUME gates playback, since 0 silences it, and is also applied as the system volume for
 * each utterance, restored when the change succeeded. VoiceGate serializes the volume change, WAV
 * playback and TTS across threads, and progress is appended to out/speech.log.
 */
using System;
using System.Reflection;

namespace BtPrintDemo
{
    // Spoken prompts through the OS audio and TTS voices.
    //
    // Speech is fire-and-forget on a background thread so the UI and the print flow never
    // block on it; failures are caught and ignored.
    public static class Speech
    {
        /// <summary>
        /// Description of the best-scoring Chinese voice, or an empty string when SAPI is absent,
        /// no voice matches or enumeration fails; each read creates a fresh SpVoice and enumerates
        /// the voices again.
        /// </summary>
        public static string VoiceName { get { return FindVoiceDesc(false); } }
        /// <summary>
        /// English counterpart of VoiceName, chosen by the same scoring with the English filter.
        /// </summary>
        public static string EnglishVoiceName { get { return FindVoiceDesc(true); } }

        /// <summary>
        /// Held across set-volume, play and restore in both the WAV path and Speak, so one thread's
        /// volume restore cannot land in the middle of another thread's utterance.
        /// </summary>
        private static readonly object VoiceGate = new object();

        /// <summary>
        /// Returns at once. A configured volume of 0 or less skips everything, chime included. The
        /// language is narrowed to a supported two-letter code before queuing, e.g. "EN-us" becomes
        /// "en" and "pt" becomes "zh".
        /// </summary>
        public static void SayPaymentSuccess(string language)
        {
            string code = SupportedLanguageCode(language);
            int vol = ConfiguredVolume();
            if (vol <= 0) return;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                string path = System.IO.Path.Combine(
                    System.Windows.Forms.Application.StartupPath, "web", "voicepacks",
                    "paid_" + code + ".wav");
                SpeechLog("payment prompt start: lang=" + code + ", volume=" + vol +
                          ", file=" + path + ", exists=" + System.IO.File.Exists(path));
                // The chime runs outside VoiceGate and blocks this worker until it ends, so the
                // WAV starts only after it.
                PlayChime();
                if (System.IO.File.Exists(path))
                {
                    // A successful play returns from the whole work item, so the speech fallback
                    // below runs only when the WAV is missing or both attempts threw.
                    for (int attempt = 1; attempt <= 2; attempt++)
                    {
                        lock (VoiceGate)
                        {
                            // The level maps to a 0..1 fraction, e.g. SAY_VOLUME 60 becomes 0.6;
                            // finally restores the old level only if TrySet reported a change.
                            float oldSystemVolume; bool changedSystemVolume =
                                SystemVolume.TrySet(vol / 100f, out oldSystemVolume);
                            try
                            {
                                using (var p = new System.Media.SoundPlayer(path))
                                {
                                    p.Load();
                                    p.PlaySync(); // PlaySync returns only after the WAV ends
                                }
                                SpeechLog("payment WAV played: attempt=" + attempt);
                                return;
                            }
                            catch (Exception ex)
                            {
                                SpeechLog("payment WAV failed: attempt=" + attempt + ", " + ex.Message);
                            }
                            finally
                            {
                                if (changedSystemVolume) SystemVolume.Restore(oldSystemVolume);
                            }
                        }
                        // This sleep comes after the lock is released, so other queued speech can
                        // take VoiceGate during the gap between attempts.
                        System.Threading.Thread.Sleep(180);
                    }
                }
                string text = I18n.Lookup(code,
                    "支付成功，请取走小票", "Payment successful. Please take your receipt.");
                SpeechLog("payment WAV fallback to speech: " + text);
                // Speak only tells "en" from everything else, so ja, ko, ar and the other codes
                // are passed as "zh" and get a Chinese voice; Speak runs synchronously on this
                // worker and takes VoiceGate itself.
                if (!Speak(text, code == "en" ? "en" : "zh"))
                {
                    // Last resort when Speak returns false: volume off, SAPI not registered, no
                    // Chinese voice, or an exception during speaking.
                    try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
                    SpeechLog("payment speech failed; system sound used");
                }
            });
        }

        /// <summary>
        /// An unparsable value gives 100, and the result is clamped to 0..100, e.g. "150" gives 100
        /// and "-5" gives 0.
        /// </summary>
        private static int ConfiguredVolume()
        {
            int vol; if (!int.TryParse(Store.Get("SAY_VOLUME", "100"), out vol)) vol = 100;
            return Math.Max(0, Math.Min(100, vol));
        }

        private static string SupportedLanguageCode(string language)
        {
            // Null, empty or one-character input gives "zh"; only the first two characters count,
            // so "english" becomes "en".
            string code = (language ?? "").Trim().ToLowerInvariant();
            code = code.Length >= 2 ? code.Substring(0, 2) : "zh";
            return code == "zh" || code == "en" || code == "ja" || code == "ko" ||
                   code == "ar" || code == "es" || code == "fr" || code == "de"
                ? code : "zh";
        }

        // Speak text in the requested terminal language, using the OS TTS voice.
        public static void Say(string text) { Say(text, Lang.Tr("zh", "en")); }
        /// <summary>
        /// Non-blocking: queues Speak on the thread pool and discards its result. Any language
        /// other than "en" (ignoring case) is treated as Chinese.
        /// </summary>
        public static void Say(string text, string language)
        {
            if (string.IsNullOrEmpty(text)) return;
            string lang = string.Equals(language, "en", StringComparison.OrdinalIgnoreCase) ? "en" : "zh";
            System.Threading.ThreadPool.QueueUserWorkItem(_ => Speak(text, lang));
        }

        public static bool Speak(string text) { return Speak(text, Lang.Tr("zh", "en")); }
        /// <summary>
        /// Blocks the caller for the whole utterance, because Speak without the async flag returns
        /// only after speaking. It returns false for volume 0, an unregistered SAPI, no Chinese
        /// voice, or any exception, and true once Speak returned.
        /// </summary>
        public static bool Speak(string text, string language)
        {
            if (string.IsNullOrEmpty(text)) return false;
            int vol = ConfiguredVolume();
            if (vol <= 0) return false;
            bool english = string.Equals(language, "en", StringComparison.OrdinalIgnoreCase);

            lock (VoiceGate)
            {
            float oldSystemVolume; bool changedSystemVolume =
                SystemVolume.TrySet(vol / 100f, out oldSystemVolume);
            try
            {
                // Use SAPI.SpVoice late-bound through COM.
                Type t = Type.GetTypeFromProgID("SAPI.SpVoice");
                // GetTypeFromProgID returns null when the ProgID is not registered; the finally
                // still restores the system volume on this early return.
                if (t == null) return false;
                object voice = Activator.CreateInstance(t);
                if (voice == null) return false;
                // PickVoice switches the SpVoice to the best match. For Chinese it returns null
                // when nothing matches, and only a system sound plays; for English it returns the
                // original object, so the default voice speaks.
                object selected = PickVoice(t, voice, english);
                if (selected == null)
                {
                    try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
                    return false;
                }

                // SAPI Volume uses the same 0..100 range as the clamped setting; Rate -1 slows
                // Chinese slightly and English keeps the default 0. Failures are ignored, so
                // speech goes on with defaults.
                try { t.InvokeMember("Volume", BindingFlags.SetProperty, null, voice, new object[] { vol }); } catch { }
                try { t.InvokeMember("Rate", BindingFlags.SetProperty, null, voice,
                          new object[] { english ? 0 : -1 }); } catch { }

                // Chime before the payment confirmation only.
                if (ShouldChime(text)) PlayChime();

                // Speak as SSML with the selected voice. Fall back to plain text if SSML fails.
                try
                {
                    string lang = english ? "en-US" : "zh-CN";
                    // SecurityElement.Escape turns &, <, >, quotes and apostrophes into entities
                    // so the text cannot break the SSML markup; the prosody raises pitch two
                    // semitones and slows the rate by 2%.
                    string ssml = "<speak version=\"1.0\" xmlns=\"http://www.w3.org/2001/10/synthesis\" xml:lang=\"" + lang + "\"><prosody pitch=\"+2st\" rate=\"-2%\" volume=\"100\">" + System.Security.SecurityElement.Escape(text) + "</prosody></speak>";
                    t.InvokeMember("Speak", BindingFlags.InvokeMethod, null, voice,
                                   new object[] { ssml, 8 }); // SVSFIsXML
                }
                catch
                {
                    // Flag 0 speaks the raw text when the XML form throws; an exception here
                    // reaches the outer catch, and Speak returns false.
                    t.InvokeMember("Speak", BindingFlags.InvokeMethod, null, voice,
                                   new object[] { text, 0 });
                }
                return true;
            }
            catch { return false; }
            finally { if (changedSystemVolume) SystemVolume.Restore(oldSystemVolume); }
            }
        }

        private static bool ShouldChime(string text)
        {
            // Substring match anywhere in the text: the Chinese phrase must match exactly, the
            // English phrase ignoring case; null text never chimes.
            return (text ?? "").IndexOf("支付成功", StringComparison.Ordinal) >= 0
                || (text ?? "").IndexOf("Payment successful", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Best-effort: any I/O error is swallowed so logging never disturbs playback. Each call
        /// creates out/ if needed and appends one millisecond-timestamped line in UTF-8.
        /// </summary>
        private static void SpeechLog(string message)
        {
            try
            {
                string dir = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "out");
                System.IO.Directory.CreateDirectory(dir);
                System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "speech.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message + Environment.NewLine,
                    new System.Text.UTF8Encoding(true));
            }
            catch { }
        }

        /// <summary>
        /// Blocks the calling thread until dingdong.wav finishes; a missing or unplayable file is
        /// only logged, never thrown.
        /// </summary>
        private static void PlayChime()
        {
            try
            {
                string path = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "web", "dingdong.wav");
                if (!System.IO.File.Exists(path))
                {
                    SpeechLog("dingdong missing: " + path);
                    return;
                }
                using (var p = new System.Media.SoundPlayer(path))
                {
                    p.Load();
                    p.PlaySync(); // blocks until the chime finishes, then speech follows
                }
                SpeechLog("dingdong played");
            }
            catch (Exception ex)
            {
                SpeechLog("dingdong failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Skips voices whose description fails the language filter and keeps the highest
        /// VoiceScore; only a strictly greater score replaces the current pick, so the first voice
        /// wins ties. The winner is set as the SpVoice's Voice. With no match or an error, English
        /// returns the original voice object, keeping its default voice, and Chinese returns null.
        /// </summary>
        private static object PickVoice(Type t, object voice, bool english)
        {
            try
            {
                object voices = t.InvokeMember("GetVoices", BindingFlags.InvokeMethod, null, voice, null);
                if (voices == null) return english ? voice : null;
                int count = Convert.ToInt32(voices.GetType().InvokeMember("Count",
                    BindingFlags.GetProperty, null, voices, null));

                object best = null; int bestScore = int.MinValue;
                for (int i = 0; i < count; i++)
                {
                    object candidate = voices.GetType().InvokeMember("Item",
                        BindingFlags.InvokeMethod, null, voices, new object[] { i });
                    string desc = Convert.ToString(candidate.GetType().InvokeMember("GetDescription",
                        BindingFlags.InvokeMethod, null, candidate, null));
                    if (english ? !IsEnglish(desc) : !IsChinese(desc)) continue;
                    int score = VoiceScore(desc, english);
                    if (score > bestScore) { best = candidate; bestScore = score; }
                }
                if (best != null)
                {
                    t.InvokeMember("Voice", BindingFlags.SetProperty, null, voice, new object[] { best });
                    return best;
                }
            }
            catch { }
            return english ? voice : null;
        }

        /// <summary>
        /// Same selection as PickVoice, but it returns the description text instead of applying the
        /// voice; any failure or no match gives an empty string.
        /// </summary>
        private static string FindVoiceDesc(bool english)
        {
            try
            {
                Type t = Type.GetTypeFromProgID("SAPI.SpVoice");
                if (t == null) return "";
                object voice = Activator.CreateInstance(t);
                object voices = t.InvokeMember("GetVoices", BindingFlags.InvokeMethod, null, voice, null);
                int count = Convert.ToInt32(voices.GetType().InvokeMember("Count",
                    BindingFlags.GetProperty, null, voices, null));
                string best = "";
                int bestScore = int.MinValue;
                for (int i = 0; i < count; i++)
                {
                    object m = voices.GetType().InvokeMember("Item",
                        BindingFlags.InvokeMethod, null, voices, new object[] { i });
                    string d = Convert.ToString(m.GetType().InvokeMember("GetDescription",
                        BindingFlags.InvokeMethod, null, m, null));
                    if (english ? !IsEnglish(d) : !IsChinese(d)) continue;
                    int score = VoiceScore(d, english);
                    if (score > bestScore) { best = d; bestScore = score; }
                }
                return best;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Fixed preference table. Listed names score 88 to 110, unlisted voices of the language
        /// score 50, and a few names score -100, so those are picked only when no other voice of
        /// that language is installed. The first matching check wins, e.g. a description containing
        /// both a 100 and a 96 name scores 100.
        /// </summary>
        private static int VoiceScore(string desc, bool english)
        {
            if (string.IsNullOrEmpty(desc)) return 0;
            if (english)
            {
                if (Has(desc, "Jenny")) return 100;
                if (Has(desc, "Aria")) return 98;
                if (Has(desc, "Zira")) return 96;
                if (Has(desc, "Sonia")) return 94;
                if (Has(desc, "Samantha")) return 92;
                if (Has(desc, "Hazel")) return 90;
                if (Has(desc, "Victoria")) return 88;
                if (Has(desc, "David") || Has(desc, "Mark")) return -100;
                return 50;
            }
            if (Has(desc, "Xiaoxiao")) return 110;
            if (Has(desc, "Xiaoyi")) return 105;
            if (Has(desc, "Huihui")) return 100;
            if (Has(desc, "Yaoyao")) return 96;
            if (Has(desc, "HiuGaai")) return 94;
            if (Has(desc, "Hanhan") || Has(desc, "Tracy")) return 90;
            if (Has(desc, "Kangkang") || Has(desc, "Yunxi") || Has(desc, "Yunyang")) return -100;
            return 50;
        }

        private static bool Has(string desc, string word) { return desc.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0; }

        /// <summary>
        /// Filter applied before scoring: it matches the word Chinese, several voice names, or
        /// Chinese text in the description; null or empty is never Chinese.
        /// </summary>
        private static bool IsChinese(string desc)
        {
            if (string.IsNullOrEmpty(desc)) return false;
            return desc.IndexOf("Chinese", StringComparison.OrdinalIgnoreCase) >= 0
                    || desc.IndexOf("Huihui", StringComparison.OrdinalIgnoreCase) >= 0
                    || desc.IndexOf("Xiaoxiao", StringComparison.OrdinalIgnoreCase) >= 0
                    || desc.IndexOf("Xiaoyi", StringComparison.OrdinalIgnoreCase) >= 0
                    || desc.IndexOf("Yaoyao", StringComparison.OrdinalIgnoreCase) >= 0
                    || desc.Contains("中文") || desc.Contains("简体")
                    || desc.Contains("中国");
        }

        /// <summary>
        /// Matches language text or any of several voice names as case-insensitive substrings
        /// anywhere in the description; null or empty is never English.
        /// </summary>
        private static bool IsEnglish(string desc)
        {
            if (string.IsNullOrEmpty(desc)) return false;
            return desc.IndexOf("English", StringComparison.OrdinalIgnoreCase) >= 0
                || desc.IndexOf("United States", StringComparison.OrdinalIgnoreCase) >= 0
                || desc.IndexOf("en-US", StringComparison.OrdinalIgnoreCase) >= 0
                || desc.IndexOf("David", StringComparison.OrdinalIgnoreCase) >= 0
                || desc.IndexOf("Zira", StringComparison.OrdinalIgnoreCase) >= 0
                || desc.IndexOf("Mark", StringComparison.OrdinalIgnoreCase) >= 0
                || desc.IndexOf("Jenny", StringComparison.OrdinalIgnoreCase) >= 0
                || desc.IndexOf("Aria", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
