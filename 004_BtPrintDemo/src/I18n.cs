/*
 * Turns a language code into display text, right-to-left status, native name and voice locale.
 * Every public method first runs the code through Normalize, so a null or unlisted code is handled
 * as Chinese. T and Lookup use the Chinese text as the key into that language's pack, then fall
 * back to English or the caller's fallback.
 */
using System;
using System.Collections.Generic;

namespace BtPrintDemo
{
    /// <summary>
    /// 自助收银机多语言文案资源（zh/en/ja/th/ar）。
    /// 默认 zh；未知语言 / 未翻译的词条在界面上回退到中文原文或英文。
    /// </summary>
    public static partial class I18n
    {
        public static string Normalize(string code)
        {
            string c = (code ?? "").Trim().ToLowerInvariant();
            // Matching is exact after trimming and lowercasing, so " EN " matches "en" if listed.
            foreach (string k in Codes) if (k == c) return k;
            return "zh";
        }

        public static bool IsRtl(string code) { return Normalize(code) == "ar"; }
        /// <summary>
        /// With no native-name entry, the normalized code itself is returned.
        /// </summary>
        public static string NativeName(string code) { string v; return NativeMap.TryGetValue(Normalize(code), out v) ? v : Normalize(code); }
        public static string VoiceLocale(string code) { string v; return VoiceMap.TryGetValue(Normalize(code), out v) ? v : "zh-CN"; }

        /// <summary>根据中文原文 + 英文备选返回当前语言文案；中文语言直接返回原文。</summary>
        public static string T(string code, string zh, string en)
        {
            string c = Normalize(code);
            if (c == "zh") return zh;
            Dictionary<string, string> d;
            string v;
            // An entry that is present but empty counts as untranslated and falls through to en.
            if (Packs.TryGetValue(c, out d) && d.TryGetValue(zh ?? "", out v) && !string.IsNullOrEmpty(v)) return v;
            return string.IsNullOrEmpty(en) ? (zh ?? "") : en;
        }

        /// <summary>翻译固定枚举值（支付方式/分类/商品名）；无词条时返回自身（可传 fallback）。</summary>
        public static string Lookup(string code, string value, string fallback)
        {
            string c = Normalize(code);
            if (c == "zh") return value;
            Dictionary<string, string> d;
            string v;
            // Unlike T, an empty entry found here is returned as it is.
            if (Packs.TryGetValue(c, out d) && d.TryGetValue(value ?? "", out v)) return v;
            return string.IsNullOrEmpty(fallback) ? (value ?? "") : fallback;
        }
    }
}
