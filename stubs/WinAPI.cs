// Stand-in for the Windows CryptoAPI declarations (advapi32/crypt32) of FenroMex/WinAPI.cs, built on
// systems other than Windows: the same public members, done in managed code for the DataCrypt
// decryption of ContentProcessor.
// - The user's "MY" store is a folder of .pfx files without password: the folder named by the
//   environment variable FENROMEX_MY_STORE, else <ApplicationData>/FenroMex/MY.
// - Handles are GCHandles to the stand-in's objects (store folder, certificate, provider, key).
// - CryptDecrypt: RSA PKCS#1 v1.5 with the certificate's key, ciphertext in CryptoAPI's little-endian
//   order; AES-256 or 3DES in CBC across calls, PKCS#7 padding removed on the final call.
// - Failures answer false and set the last error as CryptoAPI would, through Mono's internal
//   Marshal.SetLastWin32Error, so Marshal.GetLastWin32Error returns it.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
namespace FenroMex
{
    public static class WinAPI
    {
        public const uint AT_KEYEXCHANGE = 1;
        public const uint AT_SIGNATURE = 2;
        public const uint PROV_RSA_AES = 24;
        public const uint CALG_AES_256 = 0x00006610;
        public const uint CRYPT_NEWKEYSET = 0x00000008;
        public const uint KP_IV = 1;

        const uint CALG_3DES = 0x00006603;
        const uint NTE_BAD_DATA = 0x80090005;
        const uint NTE_BAD_TYPE = 0x8009000A;
        const uint NTE_BAD_ALGID = 0x80090008;
        const uint NTE_NO_KEY = 0x8009000D;
        const uint CRYPT_E_NOT_FOUND = 0x80092004;
        const uint CRYPT_E_NO_KEY_PROPERTY = 0x8009200B;
        const uint ERROR_INVALID_HANDLE = 6;

        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPTOAPI_BLOB
        {
            public uint cbData;
            public IntPtr pbData;
        }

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
            public uint keySize;
        }

        class Provider
        {
            public RSA Rsa;
        }

        class Key
        {
            public RSA Rsa;
            public SymmetricAlgorithm Alg;
            public byte[] Iv;
        }

        static readonly MethodInfo setLastError = typeof(Marshal).GetMethod("SetLastWin32Error", BindingFlags.Static | BindingFlags.NonPublic);

        static bool Fail(uint error)
        {
            if (setLastError != null)
                setLastError.Invoke(null, new object[] { unchecked((int)error) });
            return false;
        }

        static IntPtr NewHandle(object o)
        {
            return GCHandle.ToIntPtr(GCHandle.Alloc(o));
        }

        static T Target<T>(IntPtr h) where T : class
        {
            return h == IntPtr.Zero ? null : GCHandle.FromIntPtr(h).Target as T;
        }

        static bool Free(IntPtr h)
        {
            if (h == IntPtr.Zero)
                return Fail(ERROR_INVALID_HANDLE);
            GCHandle.FromIntPtr(h).Free();
            return true;
        }

        /// <summary>
        /// hProv is ignored and nothing is opened: the handle only names a folder, which is not
        /// checked here, so this never fails.
        /// </summary>
        public static IntPtr CertOpenSystemStore(IntPtr hProv, string szSubsystemProtocol)
        {
            string folder = Environment.GetEnvironmentVariable("FENROMEX_MY_STORE");
            if (string.IsNullOrEmpty(folder))
                folder = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenroMex"), szSubsystemProtocol);
            return NewHandle(folder);
        }

        //by SHA-1 hash only (CERT_FIND_SHA1_HASH), the first match
        public static IntPtr CertFindCertificateInStore(IntPtr hCertStore, uint dwCertEncodingType, uint dwFindFlags, uint dwFindType, IntPtr pvFindPara, IntPtr pPrevCertContext)
        {
            string folder = Target<string>(hCertStore);
            if (folder == null)
            {
                Fail(ERROR_INVALID_HANDLE);
                return IntPtr.Zero;
            }
            CRYPTOAPI_BLOB blob = (CRYPTOAPI_BLOB)Marshal.PtrToStructure(pvFindPara, typeof(CRYPTOAPI_BLOB));
            byte[] hash = new byte[blob.cbData];
            Marshal.Copy(blob.pbData, hash, 0, hash.Length);
            string thumb = BitConverter.ToString(hash).Replace("-", "");
            if (Directory.Exists(folder))
            {
                foreach (string file in Directory.GetFiles(folder, "*.pfx"))
                {
                    try
                    {
                        X509Certificate2 cert = new X509Certificate2(File.ReadAllBytes(file), "");
                        if (string.Equals(cert.Thumbprint, thumb, StringComparison.OrdinalIgnoreCase))
                            return NewHandle(cert);
                    }
                    catch (CryptographicException)
                    {
                    }
                }
            }
            Fail(CRYPT_E_NOT_FOUND);
            return IntPtr.Zero;
        }

        /// <summary>
        /// A zero handle fails here, unlike CryptoAPI's CertFreeCertificateContext, which always
        /// returns nonzero.
        /// </summary>
        public static bool CertFreeCertificateContext(IntPtr pCertContext)
        {
            return Free(pCertContext);
        }

        public static bool CertCloseStore(IntPtr hCertStore, uint dwFlags)
        {
            return Free(hCertStore);
        }

        public static bool CryptAcquireCertificatePrivateKey(IntPtr pCert, uint dwFlags, IntPtr pvReserved, ref IntPtr phCryptProv, ref uint pdwKeySpec, ref bool pfCallerFreeProv)
        {
            X509Certificate2 cert = Target<X509Certificate2>(pCert);
            if (cert == null)
                return Fail(ERROR_INVALID_HANDLE);
            RSA rsa = cert.HasPrivateKey ? cert.PrivateKey as RSA : null;
            if (rsa == null)
                return Fail(CRYPT_E_NO_KEY_PROPERTY);
            phCryptProv = NewHandle(new Provider { Rsa = rsa });
            pdwKeySpec = AT_KEYEXCHANGE;
            pfCallerFreeProv = true;
            return true;
        }

        //only the PIN parameters are set, with no PIN: nothing to do
        public static bool CryptSetProvParam(IntPtr hProv, uint dwParam, byte[] pbData, uint dwFlags)
        {
            return Target<Provider>(hProv) != null || Fail(ERROR_INVALID_HANDLE);
        }

        /// <summary>
        /// Only the AT_KEYEXCHANGE key is served; CryptoAPI also returns an AT_SIGNATURE key when
        /// the container has one.
        /// </summary>
        public static bool CryptGetUserKey(IntPtr hProv, uint dwKeySpec, ref IntPtr phUserKey)
        {
            Provider prov = Target<Provider>(hProv);
            if (prov == null)
                return Fail(ERROR_INVALID_HANDLE);
            if (prov.Rsa == null || dwKeySpec != AT_KEYEXCHANGE)
                return Fail(NTE_NO_KEY);
            phUserKey = NewHandle(new Key { Rsa = prov.Rsa });
            return true;
        }

        /// <summary>
        /// Every argument is ignored and the call always succeeds with a provider holding no key,
        /// unlike CryptoAPI, which opens or creates the named container and can fail.
        /// </summary>
        public static bool CryptAcquireContext(ref IntPtr phProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags)
        {
            phProv = NewHandle(new Provider());
            return true;
        }

        /// <summary>
        /// Only plaintext key blobs are taken; CryptoAPI also imports other blob types, such as
        /// keys wrapped by hPubKey, which is ignored here.
        /// </summary>
        public static bool CryptImportKey(IntPtr hProv, IntPtr pbData, uint dwDataLen, IntPtr hPubKey, uint dwFlags, ref IntPtr phKey)
        {
            if (Target<Provider>(hProv) == null)
                return Fail(ERROR_INVALID_HANDLE);
            AES256BLOB blob = (AES256BLOB)Marshal.PtrToStructure(pbData, typeof(AES256BLOB));
            if (blob.hdr.bType != 0x08) //PLAINTEXTKEYBLOB
                return Fail(NTE_BAD_TYPE);
            SymmetricAlgorithm alg;
            if (blob.hdr.aiKeyAlg == CALG_AES_256 && blob.keySize == 32)
                alg = Aes.Create();
            else if (blob.hdr.aiKeyAlg == CALG_3DES && blob.keySize == 24)
                alg = TripleDES.Create();
            else
                return Fail(NTE_BAD_ALGID);
            int header = Marshal.SizeOf(typeof(AES256BLOB));
            if (dwDataLen < header + blob.keySize)
                return Fail(NTE_BAD_DATA);
            byte[] key = new byte[blob.keySize];
            Marshal.Copy(pbData + header, key, 0, key.Length);
            try
            {
                alg.Key = key;
            }
            catch (CryptographicException)
            {
                return Fail(NTE_BAD_DATA);
            }
            alg.Mode = CipherMode.CBC;
            alg.Padding = PaddingMode.None;
            phKey = NewHandle(new Key { Alg = alg, Iv = new byte[alg.BlockSize / 8] });
            return true;
        }

        public static bool CryptSetKeyParam(IntPtr hKey, uint dwParam, IntPtr pbData, uint dwFlags)
        {
            Key key = Target<Key>(hKey);
            if (key == null)
                return Fail(ERROR_INVALID_HANDLE);
            if (key.Alg == null || dwParam != KP_IV)
                return Fail(NTE_BAD_TYPE);
            Marshal.Copy(pbData, key.Iv, 0, key.Iv.Length);
            return true;
        }

        /// <summary>
        /// hHash and dwFlags are ignored, and for an RSA key Final is not checked.
        /// </summary>
        public static bool CryptDecrypt(IntPtr hKey, IntPtr hHash, bool Final, uint dwFlags, IntPtr pbData, ref uint pdwDataLen)
        {
            Key key = Target<Key>(hKey);
            if (key == null)
                return Fail(ERROR_INVALID_HANDLE);
            byte[] data = new byte[pdwDataLen];
            Marshal.Copy(pbData, data, 0, data.Length);
            byte[] plain;
            if (key.Rsa != null)
            {
                Array.Reverse(data);
                try
                {
                    plain = key.Rsa.Decrypt(data, RSAEncryptionPadding.Pkcs1);
                }
                catch (CryptographicException)
                {
                    return Fail(NTE_BAD_DATA);
                }
            }
            else
            {
                int block = key.Iv.Length;
                if (data.Length % block != 0 || (Final && data.Length == 0))
                    return Fail(NTE_BAD_DATA);
                using (ICryptoTransform dec = key.Alg.CreateDecryptor(key.Alg.Key, key.Iv))
                    plain = dec.TransformFinalBlock(data, 0, data.Length);
                if (data.Length > 0)
                    Array.Copy(data, data.Length - block, key.Iv, 0, block);
                if (Final)
                {
                    int pad = plain[plain.Length - 1];
                    if (pad < 1 || pad > block)
                        return Fail(NTE_BAD_DATA);
                    for (int i = plain.Length - pad; i < plain.Length; i++)
                        if (plain[i] != pad)
                            return Fail(NTE_BAD_DATA);
                    Array.Resize(ref plain, plain.Length - pad);
                }
            }
            Marshal.Copy(plain, 0, pbData, plain.Length);
            pdwDataLen = (uint)plain.Length;
            return true;
        }

        public static bool CryptDestroyKey(IntPtr hKey)
        {
            return Free(hKey);
        }

        public static bool CryptReleaseContext(IntPtr hProv, uint dwFlags)
        {
            return Free(hProv);
        }
    }
}
