using System;
using System.Collections.Generic;

namespace BtPrintDemo
{
    public static partial class I18n
    {
        public static readonly string[] Codes = new[] { "zh", "en", "ja", "ko", "ar", "es", "fr", "de" };
        private static readonly Dictionary<string, string> NativeMap = new Dictionary<string, string>(StringComparer.Ordinal) { { "zh", "中文" }, { "en", "English" }, { "ja", "日本語" }, { "ko", "한국어" }, { "ar", "العربية" }, { "es", "Español" }, { "fr", "Français" }, { "de", "Deutsch" } };
        private static readonly Dictionary<string, string> VoiceMap = new Dictionary<string, string>(StringComparer.Ordinal) { { "zh", "zh-CN" }, { "en", "en-US" }, { "ja", "ja-JP" }, { "ko", "ko-KR" }, { "ar", "ar-SA" }, { "es", "es-ES" }, { "fr", "fr-FR" }, { "de", "de-DE" } };
        /// <summary>Language code → (Chinese text → translation); zh and en need no pack.</summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Packs = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal)
        {
        };
    }
}
