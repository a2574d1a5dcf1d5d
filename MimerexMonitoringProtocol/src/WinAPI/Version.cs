using System;
using System.Runtime.InteropServices;

namespace Mimerex.Monitoring.Protocol.WinAPI
{
    public static class Version
    {
        /// <summary>
        /// Sequential layout of 13 UInt32 fields, 52 bytes. The field order mirrors the native
        /// structure and must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct VS_FIXEDFILEINFO
        {
            public UInt32 dwSignature;
            public UInt32 dwStrucVersion;
            public UInt32 dwFileVersionMS;
            public UInt32 dwFileVersionLS;
            public UInt32 dwProductVersionMS;
            public UInt32 dwProductVersionLS;
            public UInt32 dwFileFlagsMask;
            public UInt32 dwFileFlags;
            public UInt32 dwFileOS;
            public UInt32 dwFileType;
            public UInt32 dwFileSubtype;
            public UInt32 dwFileDateMS;
            public UInt32 dwFileDateLS;
        }

        /// <summary>
        /// Two 16-bit fields, 4 bytes per entry.
        /// </summary>
        [Serializable]
        public struct LANGANDCODEPAGE
        {
            public UInt16 wLanguage;
            public UInt16 wCodePage;
        }

        /// <summary>
        /// No CharSet is set, so strings are marshalled as ANSI.
        /// </summary>
        [DllImport("version.dll")]
        public static extern int GetFileVersionInfoSize(string lptstrFilename, out int lpdwHandle);

        [DllImport("version.dll")]
        public static extern bool GetFileVersionInfo(string lptstrFilename, int dwHandleIgnored, int dwLen, byte[] lpData);

        [DllImport("version.dll")]
        public static extern bool VerQueryValue(byte[] pBlock, string lpSubBlock, out IntPtr lplpBuffer, out uint puLen);

        /// <summary>
        /// Reads up to the first null byte using the system ANSI code page. IntPtr.Zero gives null.
        /// </summary>
        public static string GetStringFromANSI(IntPtr ptr)
        {
            return Marshal.PtrToStringAnsi(ptr);
        }
    }
}
