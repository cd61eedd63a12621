/*
 * These tests write DataCrypt files and check that ContentProcessor turns each into one decrypted
 * child, or into no child plus a log line when the file is bad. In each file the payload is
 * encrypted with AES-256 or 3DES under a fresh key. The key and IV are RSA-encrypted with the
 * embedded test certificate, whose SHA-1 hash names the certificate to look up. The constructor
 * writes that certificate as a .pfx into a temp folder and points FENROMEX_MY_STORE at it, the
 * folder WinAPI searches for the "MY" store. The variable is process-wide, so it stays set for
 * every later test in the run.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace FenroMex.Tests
{
    public class DataCryptTests
    {
        // A 1024-bit RSA certificate with its key, PKCS#12 without password (made with openssl).
        const string Pfx =
            "MIIGAwIBAzCCBc0GCSqGSIb3DQEHAaCCBb4EggW6MIIFtjCCArYGCSqGSIb3DQEHBqCCAqcwggKjAgEAMIICnAYJKoZIhvcNAQcB" +
            "MBsGCiqGSIb3DQEMAQMwDQQIFsLyFbWI/tMCAQGAggJwE+WIbXTFnjJATfr6034/frdTmIxR7Ge1Igf2mtQFEG3CXsxCrUcqfbvw" +
            "7DXvWZt3pR8he8MR63K6riusZjbNdQ31SnR5W4V0v3LPDI+/9A1klVx/CFYJ2cjIOIwsEslrnX+87XjtynDXIFuongRf1C6C2RGI" +
            "FvM1KkJVpflYIaTHJXatgLikOI/4A4BGmk/TmVoKPrBSVp8xIPgHxh4gNn8/7mIWlEgKtMB7gZY0RkU/MHpLS03eoBQ4UBZAx0ee" +
            "ySMFCtZKXN0SE3ZWrKsOL8y6jIhUtyacjhN9ND/1PhhTkDzTL5UCrlh9+FZlWzzhBAKOUWyL7Z9I9hKCm4hMjTtSRq6FgHOxnLT0" +
            "pMtnDoszbtoQCsd/wXKPs3NNaZgjdxd3XZX/ts+UTzDBIOcUTYf/f+4+GrFBFiWhMPNDvp2UuC/o4N5UhBYOi73n2KYLznsff6zO" +
            "XJCWdk3tz6AMnRBrUGMlsQs2aIHLS9nxA2mHujyl3bL/RZi7hA1B7UH6pkLeBeUqpWEAvApE/E1u+zqKVGmuiT1JbixQvGu+zcdE" +
            "lcaQ+4a5CaDRaxF1iR5NcF67f01ZLpVX0p/CX1IQ0kBaCFDVIOTzDrvZNmSvd2oaP0uYZSDfdCWe49eU4G7QLUmL07+oPggslR/T" +
            "TLG2YRgBOi4j4s3/w148SrlJE+nWZx89yVtyFAGfjlTGoMeuwR8Vgi3AZevnxiYEIJ1wJFuHwcKoNXZIOYG5MwEmR6gkCcU1WySh" +
            "REXpahZP2CwkLl1EcSBrG9rh4FxuKDUBLHZCQeBaC67qX3JMBsHRiVw1BumhwVJNBXyzLoqmZTwDMIIC+AYJKoZIhvcNAQcBoIIC" +
            "6QSCAuUwggLhMIIC3QYLKoZIhvcNAQwKAQKgggKlMIICoTAbBgoqhkiG9w0BDAEDMA0ECPttRbai+QP+AgEBBIICgAyn5AIBHCKX" +
            "kA+hHfjhVHJFUa3TsEOEQ+Z9LJdiTEZBvbxXi3jfeiLmqITaz/WqW4dsPRMAv10DwOZjfJ+k9wa03GKOhGO/9zlWS61RrgFuQnLr" +
            "OrZEIL4qJXqC/76LTKDRrBHmYSvUUJbmfRAXD91wLhNfv7UNrKGDPzt59gDEFO7ub5Tjp0d5PTEgD2Lw23yUZK48cs9gvOfv7hBE" +
            "kTJWx5iU4A/jG6sy+bTyDVRFT+hWe+e2smgFx20199Y97p1pXaKZG0JC42uSuEzcZ8wg38/dc6y5Dse5nelSq9tWpgNJi+omI5xl" +
            "vxKRWmx2QFtgWIyIxEmLrymMBS7/VJGjxYT+y8iPe3csW9bjj/Sz4BVL7iHpXmcrbbZnqtppAsAIopXUgw5/rViuLsT6QR8RrpLI" +
            "DbAaqVV0erGhpt2Pehe5SCttA7Pgw0aaUa54FUOtQ+iFexXi+Rl+8ltI5ZHWVHPwI7iDa2irV9jSNG7NV9g7LsUWzwzwDYJVrQAZ" +
            "pGjNmkt3OaiIGY+jKocMI6pJem0ABPB3s5FpTUSyufVWBj0kwm8Gcq6jD+WrN73LoWO1VaezieFlUOHFhjN9tXs8mcw0P0gZnS0S" +
            "5Pgq8itkLz60eAN9q2mZgyO8iHDME0/HAmEmTvcNoxWonmoCt06MCwwpeKaAOPvwa/lywK/bLuoS3pHn1cpLUHirM7DZmJdTIBfH" +
            "orhCTUH24zxOPB38EIRox+2g3tJrPhjvzzgzb9KXroO496CEx90AOgyslOPqTraMnpTX7CV2Hyf78mlQCp+H88j7cO9Na3DJcJMH" +
            "Kb5PltAYiLQMefApqNSHRhEWY1lGrKWLcAOf1UMo5uwxJTAjBgkqhkiG9w0BCRUxFgQU3KBt6xfVQAsLkTtB9NGbJNxdTbYwLTAh" +
            "MAkGBSsOAwIaBQAEFILAXn+mcM+j2/I7E7U6fnr+sdWVBAgMx3BScI7EaQ==";

        /// <summary>
        /// Written first in every file; the negative test flips its first byte.
        /// </summary>
        static readonly byte[] Magic = { 0x44, 0x61, 0x74, 0x61, 0x43, 0x72, 0x79, 0x70, 0x74, 0x00, 0xA5, 0xAA, 0xA5, 0xAA, 0xA5, 0xAA };
        /// <summary>
        /// Loaded from the same PFX bytes that are written to the store folder, so its public key
        /// and hash match the certificate found there.
        /// </summary>
        static readonly X509Certificate2 Cert = new X509Certificate2(Convert.FromBase64String(Pfx), "");

        public DataCryptTests()
        {
            // The stand-in's "MY" store: a folder of .pfx files named by FENROMEX_MY_STORE.
            string store = Path.Combine(Utils.GetTempPath(), "DataCryptMY");
            Directory.CreateDirectory(store);
            File.WriteAllBytes(Path.Combine(store, "test.pfx"), Convert.FromBase64String(Pfx));
            // Set before any file is processed, because CertOpenSystemStore reads the variable
            // every time a store is opened.
            Environment.SetEnvironmentVariable("FENROMEX_MY_STORE", store);
            LEADUtils.InitCodecs();
        }

        // The file as ContentProcessor reads it; the key and IV are RSA-encrypted in CryptoAPI's
        // little-endian order.
        static string MakeFile(string ext, uint algID, byte[] plain, byte[] thumbprint)
        {
            // 2 selects 3DES (24-byte key, 8-byte IV); any other ID selects AES with a 256-bit key
            // and a 16-byte IV. Both use the default CBC mode with PKCS#7 padding, which matches
            // WinAPI's CBC decryption that strips the padding on the final call.
            SymmetricAlgorithm alg = algID == 2 ? (SymmetricAlgorithm)TripleDES.Create() : Aes.Create();
            if (algID != 2)
                alg.KeySize = 256;
            byte[] cipher = alg.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
            // Key then IV in one block: 32+16 = 48 bytes for AES, 24+8 = 32 for 3DES. Both fit
            // under the 117-byte limit of PKCS#1 v1.5 with a 1024-bit key, and each gives 128
            // bytes of ciphertext. The reversal gives CryptoAPI's little-endian order, which
            // CryptDecrypt reverses back.
            byte[] key = ((RSA)Cert.PublicKey.Key).Encrypt(alg.Key.Concat(alg.IV).ToArray(), RSAEncryptionPadding.Pkcs1);
            Array.Reverse(key);

            // The name ends in ext + ".datacrypt", so the decrypted child takes ext as its
            // extension (compare "a.txt.DataCrypt" in ContentTypingRules).
            string file = Utils.GetTempFile(ext + ".datacrypt");
            using (BinaryWriter w = new BinaryWriter(File.Create(file)))
            {
                // BinaryWriter writes little-endian. The layout is 16 magic bytes, a uint, a
                // FILETIME long, length-prefixed thumbprint (20) and wrapped key (128), two
                // zero-filled length-prefixed fields (20 and 64), then algID and three zero ints,
                // for 292 header bytes before the ciphertext.
                w.Write(Magic);
                w.Write(1u);
                w.Write(DateTime.Now.ToFileTime());
                w.Write(thumbprint.Length); w.Write(thumbprint);
                w.Write(key.Length); w.Write(key);
                w.Write(20); w.Write(new byte[20]);
                w.Write(64); w.Write(new byte[64]);
                w.Write(algID); w.Write(0); w.Write(0); w.Write(0);
                w.Write(cipher);
            }
            return file;
        }

        static byte[] Plain()
        {
            byte[] plain = new byte[10000];
            // A fixed seed gives the same 10000 bytes on every call. 10000 is a whole number of
            // 16- and 8-byte blocks, so PKCS#7 adds a full padding block and the ciphertext is
            // 10016 bytes.
            new Random(7).NextBytes(plain);
            return plain;
        }

        [Fact]
        public void DataCryptFileDecryptsToItsInnerFileWithAesAnd3Des()
        {
            byte[] plain = Plain();
            foreach (var c in new[] { new { Ext = ".txt", Alg = 1u }, new { Ext = ".bin", Alg = 2u } })
            {
                // The certificate's own hash goes in as the thumbprint, so
                // CertFindCertificateInStore finds it in the store folder.
                Content root = new Content(MakeFile(c.Ext, c.Alg, plain, Cert.GetCertHash()), null);
                TestFiles.Process(root);
                Assert.True(root.HideThumb);
                Content child = Assert.Single(root.Children);
                // The child's Ext and its file name both carry the extension written before
                // ".datacrypt".
                Assert.Equal(c.Ext, child.Ext);
                Assert.Equal(c.Ext, Path.GetExtension(child.Filename));
                Assert.Equal(plain, File.ReadAllBytes(child.Filename));
            }
        }

        [Fact]
        public void UnknownCertificateWrongMagicAndTruncatedFilesGiveNoChildAndALogLine()
        {
            byte[] plain = Plain();
            // Random 20 bytes that match no certificate in the store, so the lookup fails with
            // 0x80092004, CRYPT_E_NOT_FOUND.
            byte[] otherHash = new byte[20];
            new Random(3).NextBytes(otherHash);
            string unknown = MakeFile(".txt", 1, plain, otherHash);

            string magic = MakeFile(".txt", 1, plain, Cert.GetCertHash());
            byte[] bytes = File.ReadAllBytes(magic);
            // A damaged magic number: the file is still classified but its DataCrypt header is
            // never logged.
            bytes[0] ^= 0xFF;
            File.WriteAllBytes(magic, bytes);

            string cut = MakeFile(".txt", 1, plain, Cert.GetCertHash());
            bytes = File.ReadAllBytes(cut);
            // Dropping 5 bytes leaves 10011 ciphertext bytes, not a whole number of AES blocks, so
            // WinAPI's CryptDecrypt answers NTE_BAD_DATA, 0x80090005.
            File.WriteAllBytes(cut, bytes.Take(bytes.Length - 5).ToArray());

            string header = Utils.GetTempFile(".txt.datacrypt");
            // The first 40 bytes of the cut file end partway through the thumbprint (16+4+8+4 =
            // 32, plus 8 of its 20 bytes), so reading the header runs out of data.
            File.WriteAllBytes(header, bytes.Take(40).ToArray());

            foreach (string file in new[] { unknown, magic, cut, header })
            {
                Content root = new Content(file, null);
                TestFiles.Process(root);
                Assert.Empty(root.Children);
            }

            // The log is shared with other tests, so each check matches on this test's own file
            // names.
            string[] log = File.ReadAllLines(Log.Filename);
            Assert.Contains(log, l => l.Contains("pCert == IntPtr.Zero: Error=0x80092004") && l.Contains("File=" + unknown));
            Assert.Contains(log, l => l.Contains("FINAL CLASSIFICATION: URL=" + magic));
            Assert.DoesNotContain(log, l => l.Contains("DataCrypt HEADER: File=" + magic));
            Assert.Contains(log, l => l.Contains("CryptDecrypt FAILED: Error=0x80090005") && l.Contains("File=" + cut));
            int i = Array.FindIndex(log, l => l.Contains("FINAL CLASSIFICATION: URL=" + header));
            // The exception is logged on the line just after the file's classification line.
            Assert.Contains("EXCEPTION: System.IO.EndOfStreamException", log[i + 1]);
        }
    }
}
