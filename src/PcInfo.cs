/*
 * Collects this PC's CPU name, total RAM, main GPU and its video memory, logical thread count and
 * primary screen size for display. Read fills a new PcInfo from the registry and two Win32 calls.
 * Each registry read sits in its own try, so a failed read leaves only its own fields at their
 * defaults ('알 수 없음' or 0). Size formats a byte count as a short KB, MB or GB string.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SakatsukuLauncher
{
    // 이 PC 사양을 실제로 읽는다 (표시용)
    public class PcInfo
    {
        public string Cpu = "알 수 없음";
        public long Ram;            // 바이트
        public string Gpu = "알 수 없음";
        public long Vram;           // 바이트. 얻지 못하면 0
        /// <summary>
        /// Logical processor count as reported by the runtime.
        /// </summary>
        public int Threads = Environment.ProcessorCount;
        public int ScreenWidth;
        public int ScreenHeight;

        /// <summary>
        /// Mirrors the structure layout that GlobalMemoryStatusEx fills. Because it is a class
        /// passed with [In, Out], the filled values are copied back into this object.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class MemoryStatus
        {
            /// <summary>
            /// Length must hold the structure's size: two 4-byte fields plus seven 8-byte fields
            /// make 64.
            /// </summary>
            public uint Length = 64;
            public uint Load;
            public ulong TotalPhys;
            public ulong AvailPhys;
            public ulong TotalPageFile;
            public ulong AvailPageFile;
            public ulong TotalVirtual;
            public ulong AvailVirtual;
            public ulong AvailExtendedVirtual;
        }

        [DllImport("kernel32.dll")]
        private static extern bool GlobalMemoryStatusEx([In, Out] MemoryStatus status);

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);

        public static PcInfo Read()
        {
            var info = new PcInfo();

            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                    if (key != null && key.GetValue("ProcessorNameString") != null)
                        info.Cpu = Regex.Replace(key.GetValue("ProcessorNameString").ToString(), @"\s+", " ").Trim();
            }
            catch (Exception) { }

            var status = new MemoryStatus();
            // Ram stays 0 when the call fails.
            if (GlobalMemoryStatusEx(status)) info.Ram = (long)status.TotalPhys;
            info.ScreenWidth = GetSystemMetrics(0);   // SM_CXSCREEN
            info.ScreenHeight = GetSystemMetrics(1);  // SM_CYSCREEN

            // GPU 이름·그래픽 메모리는 레지스트리의 디스플레이 어댑터 목록에서 읽는다
            // (.NET의 Win32_VideoController는 그래픽 메모리가 4GB에서 멈춘다)
            try
            {
                using (var video = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                {
                    // Each subkey is one adapter entry; an entry that throws is skipped and the
                    // rest are still read.
                    foreach (var idx in video.GetSubKeyNames())
                    {
                        try
                        {
                            using (var adapter = video.OpenSubKey(idx))
                            {
                                var name = adapter == null ? null : adapter.GetValue("DriverDesc");
                                // Entries with no DriverDesc, and those whose name contains Basic
                                // or Remote, are skipped.
                                if (name == null || name.ToString().Contains("Basic") || name.ToString().Contains("Remote")) continue;
                                long vram = 0;
                                var qw = adapter.GetValue("HardwareInformation.qwMemorySize");
                                var dw = adapter.GetValue("HardwareInformation.MemorySize");
                                // The 64-bit qwMemorySize value is preferred. Otherwise MemorySize
                                // is read as a DWORD, made unsigned so values over 2 GiB stay
                                // positive, or as the first 4 bytes of a binary value.
                                if (qw is long) vram = (long)qw;
                                else if (dw is int) vram = (uint)(int)dw;
                                else if (dw is byte[] && ((byte[])dw).Length >= 4) vram = BitConverter.ToUInt32((byte[])dw, 0);
                                // 여러 개면 그래픽 메모리가 더 큰 쪽
                                if (vram > info.Vram || info.Gpu == "알 수 없음")
                                {
                                    info.Gpu = name.ToString();
                                    info.Vram = vram;
                                }
                            }
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception) { }

            return info;
        }

        // 바이트를 MB/GB 문자열로
        public static string Size(long bytes)
        {
            // Zero or negative gives '?'. Under 1 MiB the result is whole KB with a minimum of 1,
            // so 300 bytes gives '1 KB'. Under 1 GiB it is whole MB, truncated. Above that it is
            // GB with at most one decimal, e.g. 1.5 GiB gives '1.5 GB'.
            if (bytes <= 0) return "?";
            if (bytes < 1024 * 1024) return Math.Max(1, bytes >> 10) + " KB";
            if (bytes < 1024L * 1024 * 1024) return (bytes >> 20) + " MB";
            return (bytes / (1024.0 * 1024 * 1024)).ToString("0.#") + " GB";
        }
    }
}
