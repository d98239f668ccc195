using System;
using System.Runtime.InteropServices;

namespace BtPrintDemo
{
    /// <summary>
    /// 播报时临时调高音量（winmm 波形输出音量，左右声道同值）。没有该接口的平台
    /// （如 Linux 上的 Mono）TrySet 返回 false，什么也不改。
    /// </summary>
    public static class SystemVolume
    {
        [DllImport("winmm.dll")]
        static extern int waveOutGetVolume(IntPtr hwo, out uint dwVolume);

        [DllImport("winmm.dll")]
        static extern int waveOutSetVolume(IntPtr hwo, uint dwVolume);

        /// <summary>设为 level0to1（0~1）；只有确实改了音量才返回 true，previous 为原音量。</summary>
        public static bool TrySet(float level0to1, out float previous)
        {
            previous = 0f;
            try
            {
                uint cur;
                if (waveOutGetVolume(IntPtr.Zero, out cur) != 0) return false;
                previous = (cur & 0xFFFF) / 65535f;
                uint want = Pack(level0to1);
                if (want == cur) return false;
                return waveOutSetVolume(IntPtr.Zero, want) == 0;
            }
            catch { return false; }   // DllNotFoundException / EntryPointNotFoundException
        }

        public static void Restore(float level0to1)
        {
            try { waveOutSetVolume(IntPtr.Zero, Pack(level0to1)); }
            catch { }
        }

        static uint Pack(float level)
        {
            uint v = (uint)Math.Round(Math.Max(0f, Math.Min(1f, level)) * 65535f);
            return v | (v << 16);
        }
    }
}
