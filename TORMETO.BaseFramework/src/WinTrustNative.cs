/*
 * Checks a file's Authenticode signature by calling WinVerifyTrust through P/Invoke and maps the
 * result to AuthenticodeStatus. VerifyAuthenticode copies a WinTrustFileInfo into unmanaged
 * memory, points a WinTrustData at it, and frees that memory afterwards. Zero means Correct, the
 * no-signature code means NotSigned, and any other return value means Invalid. No UI is shown and
 * no revocation checks are requested.
 */
using System;
using System.Runtime.InteropServices;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// Authenticode 署名の検証結果です。
    /// </summary>
    public enum AuthenticodeStatus
    {
        /// <summary>
        /// 正しく署名されている
        /// </summary>
        Correct,

        /// <summary>
        /// 署名されていない
        /// </summary>
        NotSigned,

        /// <summary>
        /// 署名が正しくない
        /// </summary>
        Invalid,
    }

    /// <summary>
    /// WinVerifyTrust（wintrust.dll）でファイルの Authenticode 署名を検証します。
    /// </summary>
    public static class WinTrustNative
    {
        private const uint TRUST_E_NOSIGNATURE = 0x800B0100;
        private static readonly Guid s_GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WinTrustFileInfo
        {
            /// <summary>
            /// The native API reads this size field, so each struct fills in its own marshalled
            /// size when it is created.
            /// </summary>
            public int cbStruct = Marshal.SizeOf(typeof(WinTrustFileInfo));
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private class WinTrustData
        {
            /// <summary>
            /// Fields left at zero include fdwRevocationChecks and dwStateAction, which leave
            /// revocation checking off and request no state handling.
            /// </summary>
            public int cbStruct = Marshal.SizeOf(typeof(WinTrustData));
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public int dwUIChoice = 2; // WTD_UI_NONE
            public int fdwRevocationChecks; // WTD_REVOKE_NONE
            public int dwUnionChoice = 1; // WTD_CHOICE_FILE
            public IntPtr pFile;
            public int dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public int dwProvFlags;
            public int dwUIContext;
        }

        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern uint WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, WinTrustData pWVTData);

        /// <summary>
        /// ファイルの Authenticode 署名を検証します。
        /// </summary>
        /// <param name="path">ファイルのパス。</param>
        public static AuthenticodeStatus VerifyAuthenticode(string path)
        {
            var fileInfo = new WinTrustFileInfo { pcwszFilePath = path };
            // WinTrustData.pFile is a raw pointer, so the file info, including its marshalled path
            // string, must live in unmanaged memory for the whole call.
            var pFile = Marshal.AllocHGlobal(Marshal.SizeOf(fileInfo));
            try
            {
                // fDeleteOld is false because the newly allocated block holds nothing yet that
                // could be freed.
                Marshal.StructureToPtr(fileInfo, pFile, false);
                var result = WinVerifyTrust(new IntPtr(-1), s_GenericVerifyV2, new WinTrustData { pFile = pFile });
                // Any nonzero code other than TRUST_E_NOSIGNATURE, such as a bad hash or an
                // untrusted root, is reported as Invalid.
                return result == 0 ? AuthenticodeStatus.Correct
                    : result == TRUST_E_NOSIGNATURE ? AuthenticodeStatus.NotSigned
                    : AuthenticodeStatus.Invalid;
            }
            finally
            {
                // DestroyStructure frees the path string that StructureToPtr allocated. It must
                // run before FreeHGlobal, which releases the block that holds the pointer to that
                // string.
                Marshal.DestroyStructure(pFile, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(pFile);
            }
        }
    }
}
