// Replacement, not project code: the .NET 5+ and Windows Forms APIs that net48 and Mono 6.8 lack
// and that Polyfill does not cover, compiled into the reader so its call sites stay unchanged.
// The cryptography is handed on to BouncyCastle.
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace System.Windows.Forms
{
    public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

/// <summary>Members that net48 and Mono do not have, as C# 14 extension members.</summary>
internal static class PlatformGapExtensions
{
    extension(Application)
    {
        /// <summary>Mono's Windows Forms has no DPI modes; nothing is changed.</summary>
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }

    extension(ZipFile)
    {
        public static void ExtractToDirectory(string sourceArchiveFileName, string destinationDirectoryName, bool overwriteFiles)
        {
            using var archive = ZipFile.OpenRead(sourceArchiveFileName);
            archive.ExtractToDirectory(destinationDirectoryName, overwriteFiles);
        }
    }

    extension(RSA rsa)
    {
        /// <summary>Reads an unencrypted PKCS#8 or PKCS#1 RSA private key in PEM form.</summary>
        public void ImportFromPem(string input)
        {
            var read = new PemReader(new StringReader(input)).ReadObject();
            // Only a private key is taken: a public-key PEM, which the .NET ImportFromPem also
            // imports, throws CryptographicException here.
            var key = read as RsaPrivateCrtKeyParameters ?? (read as AsymmetricCipherKeyPair)?.Private as RsaPrivateCrtKeyParameters
                ?? throw new CryptographicException("No RSA private key was found in the PEM text.");
            rsa.ImportParameters(DotNetUtilities.ToRSAParameters(key));
        }

        public void ImportPkcs8PrivateKey(ReadOnlySpan<byte> source, out int bytesRead)
        {
            var key = PrivateKeyFactory.CreateKey(source.ToArray()) as RsaPrivateCrtKeyParameters ?? throw new CryptographicException("The PKCS#8 data is not an RSA private key.");
            rsa.ImportParameters(DotNetUtilities.ToRSAParameters(key));
            // The whole span counts as read, where .NET reports only the bytes of the key
            // structure.
            bytesRead = source.Length;
        }

        public byte[] ExportPkcs8PrivateKey() =>
            PrivateKeyInfoFactory.CreatePrivateKeyInfo(DotNetUtilities.GetRsaKeyPair(rsa.ExportParameters(true)).Private).GetDerEncoded();

        public byte[] ExportSubjectPublicKeyInfo() =>
            SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(DotNetUtilities.GetRsaPublicKey(rsa.ExportParameters(false))).GetDerEncoded();
    }
}

namespace System.Security.Cryptography
{
    /// <summary>AES-GCM with the constructor, Encrypt and Decrypt of the .NET type.</summary>
    public sealed class AesGcm : IDisposable
    {
        private readonly byte[] _key;
        private readonly int _tagSize;

        /// <summary>
        /// Neither the key size nor the tag size is checked here, where the .NET constructor throws
        /// for sizes it does not support.
        /// </summary>
        public AesGcm(byte[] key, int tagSizeInBytes) { _key = (byte[])key.Clone(); _tagSize = tagSizeInBytes; }

        public void Encrypt(byte[] nonce, byte[] plaintext, byte[] ciphertext, byte[] tag, byte[]? associatedData = null)
        {
            var output = Run(true, nonce, plaintext, associatedData);
            // Buffer lengths are not matched as in .NET: a longer ciphertext or tag buffer keeps
            // its extra bytes instead of the call throwing.
            Buffer.BlockCopy(output, 0, ciphertext, 0, plaintext.Length);
            Buffer.BlockCopy(output, plaintext.Length, tag, 0, _tagSize);
        }

        public void Decrypt(byte[] nonce, byte[] ciphertext, byte[] tag, byte[] plaintext, byte[]? associatedData = null)
        {
            var input = new byte[ciphertext.Length + tag.Length];
            Buffer.BlockCopy(ciphertext, 0, input, 0, ciphertext.Length);
            Buffer.BlockCopy(tag, 0, input, ciphertext.Length, tag.Length);
            byte[] output;
            // A tag mismatch throws a plain CryptographicException, where .NET 8 throws its
            // subclass AuthenticationTagMismatchException.
            try { output = Run(false, nonce, input, associatedData); }
            catch (InvalidCipherTextException) { throw new CryptographicException("The computed authentication tag did not match the input authentication tag."); }
            Buffer.BlockCopy(output, 0, plaintext, 0, output.Length);
        }

        private byte[] Run(bool encrypt, byte[] nonce, byte[] input, byte[]? associatedData)
        {
            var gcm = new GcmBlockCipher(new AesEngine());
            // Any nonce length BouncyCastle accepts is used, where .NET allows only 12 bytes.
            gcm.Init(encrypt, new AeadParameters(new KeyParameter(_key), _tagSize * 8, nonce, associatedData));
            var output = new byte[gcm.GetOutputSize(input.Length)];
            int n = gcm.ProcessBytes(input, 0, input.Length, output, 0);
            gcm.DoFinal(output, n);
            return output;
        }

        /// <summary>
        /// The zeroed key is still used by later Encrypt and Decrypt calls, where .NET throws
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose() => Array.Clear(_key, 0, _key.Length);
    }

    /// <summary>
    /// What RSA.Create() returns once registered: Mono's RSA with a real key size, plus OAEP with
    /// SHA-256, which Mono lacks.
    /// </summary>
    public sealed class PortableRsa : RSA
    {
        private RSACryptoServiceProvider _inner = new(2048);

        [ModuleInitializer]
        internal static void Register() => CryptoConfig.AddAlgorithm(typeof(PortableRsa), "RSA", "System.Security.Cryptography.RSA");

        public override int KeySize
        {
            get => _inner.KeySize;
            set { _inner.Dispose(); _inner = new RSACryptoServiceProvider(value); }
        }
        public override KeySizes[] LegalKeySizes => _inner.LegalKeySizes;
        public override RSAParameters ExportParameters(bool includePrivateParameters) => _inner.ExportParameters(includePrivateParameters);
        public override void ImportParameters(RSAParameters parameters) => _inner.ImportParameters(parameters);
        public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) => _inner.SignHash(hash, hashAlgorithm, padding);
        public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) => _inner.VerifyHash(hash, signature, hashAlgorithm, padding);

        protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
        {
            using var h = HashAlgorithm.Create(hashAlgorithm.Name!)!;
            return h.ComputeHash(data, offset, count);
        }

        protected override byte[] HashData(Stream data, HashAlgorithmName hashAlgorithm)
        {
            using var h = HashAlgorithm.Create(hashAlgorithm.Name!)!;
            return h.ComputeHash(data);
        }

        public override byte[] Encrypt(byte[] data, RSAEncryptionPadding padding) =>
            padding == RSAEncryptionPadding.OaepSHA256 ? OaepSha256(true, DotNetUtilities.GetRsaPublicKey(ExportParameters(false)), data) : _inner.Encrypt(data, padding);

        public override byte[] Decrypt(byte[] data, RSAEncryptionPadding padding) =>
            padding == RSAEncryptionPadding.OaepSHA256 ? OaepSha256(false, DotNetUtilities.GetRsaKeyPair(ExportParameters(true)).Private, data) : _inner.Decrypt(data, padding);

        private static byte[] OaepSha256(bool encrypt, ICipherParameters key, byte[] data)
        {
            var oaep = new OaepEncoding(new RsaEngine(), new Sha256Digest(), new Sha256Digest(), null);
            oaep.Init(encrypt, key);
            try { return oaep.ProcessBlock(data, 0, data.Length); }
            catch (InvalidCipherTextException ex) { throw new CryptographicException(ex.Message); }
        }

        protected override void Dispose(bool disposing) { if (disposing) _inner.Dispose(); base.Dispose(disposing); }
    }
}
