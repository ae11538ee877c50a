using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Launcher
{
    internal static class AuthenticodeUtil
    {
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_VERIFY = 1;
        private const uint WTD_STATEACTION_CLOSE = 2;
        private const uint WTD_SAFER_FLAG = 0x00000100;

        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(
            [In] IntPtr hwnd,
            [In] [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID,
            [In] IntPtr pWVTData);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class WINTRUST_FILE_INFO
        {
            public uint cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            public string pcwszFilePath;
            public IntPtr hFile = IntPtr.Zero;
            public IntPtr pgKnownSubject = IntPtr.Zero;

            public WINTRUST_FILE_INFO(string filePath)
            {
                this.pcwszFilePath = filePath;
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public string pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;

            public WINTRUST_DATA(IntPtr pFile)
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
                pPolicyCallbackData = IntPtr.Zero;
                pSIPClientData = IntPtr.Zero;
                dwUIChoice = WTD_UI_NONE;
                fdwRevocationChecks = WTD_REVOKE_NONE;
                dwUnionChoice = WTD_CHOICE_FILE;
                this.pFile = pFile;
                dwStateAction = WTD_STATEACTION_VERIFY;
                hWVTStateData = IntPtr.Zero;
                pwszURLReference = null;
                // This flag matches the one Windows uses for its own run-time checks.
                dwProvFlags = WTD_SAFER_FLAG;
                dwUIContext = 0;
            }
        }

        /// <summary>
        /// Parses the PE headers of a file read fully into memory; any malformed or short input, or
        /// an exception, yields false rather than throwing.
        /// </summary>
        public static bool HasEmbeddedSignature(string filePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return false;

                byte[] data = File.ReadAllBytes(filePath);
                if (data.Length < 256) return false;
                // The DOS header stores the offset of the PE signature at byte 60; the 256-byte
                // floor keeps this read and the header checks inside the buffer.
                int peOffset = BitConverter.ToInt32(data, 60);
                if (peOffset <= 0 || peOffset + 4 >= data.Length) return false;
                // Requires the four bytes "PE\0\0" at that offset; any other file is reported as
                // unsigned.
                if (!(data[peOffset] == 0x50 && data[peOffset + 1] == 0x45 && data[peOffset + 2] == 0 && data[peOffset + 3] == 0)) return false;

                int coffOffset = peOffset + 4;
                int optionalOffset = coffOffset + 20;
                // The optional header starts 20 bytes after the COFF header, itself 4 bytes after
                // the signature; its first two bytes are the magic that picks the layout.
                if (optionalOffset + 2 >= data.Length) return false;
                ushort magic = BitConverter.ToUInt16(data, optionalOffset);
                int dataDirOffset;
                if (magic == 0x10B) // PE32
                    dataDirOffset = optionalOffset + 96;
                else if (magic == 0x20B) // PE32+
                    dataDirOffset = optionalOffset + 112;
                else
                    return false;

                // Each data directory is 8 bytes (offset, size), so the security entry at index 4
                // lies 32 bytes into the table; for PE32 that is optional header + 128.
                int securityDirOffset = dataDirOffset + (4 * 8); // IMAGE_DIRECTORY_ENTRY_SECURITY
                if (securityDirOffset + 8 > data.Length) return false;
                uint certTableOffset = BitConverter.ToUInt32(data, securityDirOffset);
                uint certTableSize = BitConverter.ToUInt32(data, securityDirOffset + 4);

                // This only reports that a certificate table is present; it does not check that
                // the signature is valid, which IsAuthenticodeSignatureValid does.
                return certTableOffset != 0 && certTableSize != 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Revocation is not checked and no UI is shown, so the result depends only on the local
        /// certificate chain and policy.
        /// </summary>
        public static bool IsAuthenticodeSignatureValid(string filePath)
        {
            try
            {
                int result = WinVerifyTrustForFile(filePath);
                // Any nonzero status, including untrusted, unsigned or tampered files, counts as
                // invalid, and so does any exception during the call.
                return result == 0; // ERROR_SUCCESS = 0 (trusted, no UI, no revoke check)
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Both structures are copied into unmanaged memory because WinVerifyTrust keeps pointers
        /// into them; the file info must stay allocated until after the close call.
        /// </summary>
        private static int WinVerifyTrustForFile(string filePath)
        {
            WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO(filePath);
            IntPtr pFile = IntPtr.Zero, pWVTData = IntPtr.Zero;
            int status;

            try
            {
                pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
                Marshal.StructureToPtr(fileInfo, pFile, false);

                WINTRUST_DATA data = new WINTRUST_DATA(pFile);
                pWVTData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA)));
                Marshal.StructureToPtr(data, pWVTData, false);

                status = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, pWVTData);

                // Cleanup WTD_STATEACTION_CLOSE
                // The verify call wrote its state handle into the unmanaged copy, so it is read back.
                data = (WINTRUST_DATA)Marshal.PtrToStructure(pWVTData, typeof(WINTRUST_DATA));
                data.dwStateAction = WTD_STATEACTION_CLOSE;
                // The structure is copied back in full so that the state handle written by the
                // first call is still in place next to the new close action.
                Marshal.StructureToPtr(data, pWVTData, false);
                // A verify call opens provider state in hWVTStateData; the second call with the
                // close action releases it, and its own result is ignored so that the first status
                // is returned.
                WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, pWVTData);
            }
            finally
            {
                // Freed in the finally block so the memory is released even if marshalling or the
                // call throws; each pointer is zero until it is allocated. The file info's path
                // string was copied to unmanaged memory too and is destroyed before its block.
                if (pWVTData != IntPtr.Zero) Marshal.FreeHGlobal(pWVTData);
                if (pFile != IntPtr.Zero)
                {
                    Marshal.DestroyStructure(pFile, typeof(WINTRUST_FILE_INFO));
                    Marshal.FreeHGlobal(pFile);
                }
            }

            return status;
        }
    }
}
