/*
 * Declares the Windows CryptoAPI calls, constants and structures for finding a certificate in a
 * system store, getting a provider for its private key or a new key container, importing a raw
 * AES-256 key, setting its IV and decrypting in place. Handles chain from store to certificate to
 * provider to key, so keys are destroyed before their provider is released.
 */
using System;
using System.Runtime.InteropServices;
namespace FenroMex
{
    /// <summary>
    /// CryptoAPI (advapi32/crypt32) declarations used by the DataCrypt decryption in ContentProcessor.
    /// Built on Windows only; other systems build the managed stand-in in stubs/WinAPI.cs.
    /// </summary>
    public static class WinAPI
    {
        public const uint AT_KEYEXCHANGE = 1;
        public const uint AT_SIGNATURE = 2;
        public const uint PROV_RSA_AES = 24;
        public const uint CALG_AES_256 = 0x00006610;
        public const uint CRYPT_NEWKEYSET = 0x00000008;
        public const uint KP_IV = 1;

        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPTOAPI_BLOB
        {
            public uint cbData;
            public IntPtr pbData;
        }

        /// <summary>
        /// Matches the native 8-byte header, so an AES256BLOB can be filled in memory and handed to
        /// CryptImportKey.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BLOBHEADER
        {
            public byte bType;
            public byte bVersion;
            public short reserved;
            public uint aiKeyAlg;
        }

        //PLAINTEXTKEYBLOB header; the key bytes follow it
        [StructLayout(LayoutKind.Sequential)]
        public struct AES256BLOB
        {
            public BLOBHEADER hdr;
            /// <summary>
            /// Byte count of the key bytes that follow the header, 32 for AES-256.
            /// </summary>
            public uint keySize;
        }

        /// <summary>
        /// Returns a store handle, or zero on failure.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, EntryPoint = "CertOpenSystemStoreW", SetLastError = true)]
        public static extern IntPtr CertOpenSystemStore(IntPtr hProv, string szSubsystemProtocol);

        /// <summary>
        /// Passing the previous match as pPrevCertContext resumes the search and frees that
        /// context.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern IntPtr CertFindCertificateInStore(IntPtr hCertStore, uint dwCertEncodingType, uint dwFindFlags, uint dwFindType, IntPtr pvFindPara, IntPtr pPrevCertContext);

        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertFreeCertificateContext(IntPtr pCertContext);

        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertCloseStore(IntPtr hCertStore, uint dwFlags);

        /// <summary>
        /// When pfCallerFreeProv comes back true, the caller must release the returned provider.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CryptAcquireCertificatePrivateKey(IntPtr pCert, uint dwFlags, IntPtr pvReserved, ref IntPtr phCryptProv, ref uint pdwKeySpec, ref bool pfCallerFreeProv);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptSetProvParam(IntPtr hProv, uint dwParam, byte[] pbData, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptGetUserKey(IntPtr hProv, uint dwKeySpec, ref IntPtr phUserKey);

        /// <summary>
        /// pdwDataLen goes in as the ciphertext length and comes back as the plaintext length,
        /// which is shorter once Final strips the padding.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptDecrypt(IntPtr hKey, IntPtr hHash, bool Final, uint dwFlags, IntPtr pbData, ref uint pdwDataLen);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "CryptAcquireContextW", SetLastError = true)]
        public static extern bool CryptAcquireContext(ref IntPtr phProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags);

        /// <summary>
        /// hPubKey is zero for a plaintext key blob.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptImportKey(IntPtr hProv, IntPtr pbData, uint dwDataLen, IntPtr hPubKey, uint dwFlags, ref IntPtr phKey);

        /// <summary>
        /// With KP_IV, pbData points at a 16-byte IV, one AES block.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptSetKeyParam(IntPtr hKey, uint dwParam, IntPtr pbData, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptDestroyKey(IntPtr hKey);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);
    }
}
