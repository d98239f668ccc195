/*
 * Maps any language code onto a known one, defaulting to "zh", and derives text direction, display
 * name, speech locale and translated text from that result. Every method normalizes first, so null
 * or unknown codes behave as Chinese. Translations are keyed by the Chinese source text.
 */
using System;
using System.Collections.Generic;

namespace CashierTerminal
{
    /// <summary>Supported languages — code, RTL flag, native name, speech locale.</summary>
    public static partial class I18n
    {
        public static string Normalize(string code)
        {
            // Null becomes empty; for example " EN " matches an "en" entry in Codes, while "xx" or
            // null yields "zh".
            var c = (code ?? "").Trim().ToLowerInvariant();
            foreach (var k in Codes) if (string.Equals(k, c, StringComparison.OrdinalIgnoreCase)) return k;
            return "zh";
        }

        public static bool IsRtl(string code) { return Normalize(code) == "ar"; }

        public static string NativeName(string code)
        {
            string n;
            // Without a NativeMap entry the normalized code itself is shown.
            return NativeMap.TryGetValue(Normalize(code), out n) ? n : Normalize(code);
        }

        public static string VoiceLocale(string code)
        {
            string v;
            return VoiceMap.TryGetValue(Normalize(code), out v) ? v : "zh-CN";
        }

        /// <summary>Translate a Chinese UI string; falls back to English then the original.</summary>
        public static string T(string code, string zh, string en)
        {
            var c = Normalize(code);
            // Chinese is the source language, so no pack lookup is needed.
            if (c == "zh") return zh;
            Dictionary<string, string> p;
            string v;
            // An empty pack entry counts as missing and falls through to en.
            if (Packs.TryGetValue(c, out p) && p.TryGetValue(zh ?? "", out v) && !string.IsNullOrEmpty(v))
                return v;
            return string.IsNullOrEmpty(en) ? (zh ?? "") : en;
        }

        /// <summary>Translate a data value word (country, relation, gender, ...).</summary>
        public static string Lookup(string code, string value, string fallback)
        {
            var c = Normalize(code);
            if (c == "zh") return value;
            Dictionary<string, string> p;
            string v;
            // Unlike T, an empty pack entry is returned as found.
            if (Packs.TryGetValue(c, out p) && p.TryGetValue(value ?? "", out v))
                return v;
            return string.IsNullOrEmpty(fallback) ? (value ?? "") : fallback;
        }
    }
}
