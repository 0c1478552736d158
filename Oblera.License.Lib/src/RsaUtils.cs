/*
 * Wraps BouncyCastle RSA with PKCS#1 v1.5 padding for strings. Encryption turns UTF-8 bytes into
 * Base64 text, and decryption reverses this. ObleraLicenseReader decrypts with the public key, so
 * a license must have been encrypted with the matching private key. Each call processes one RSA
 * block, so text longer than one block is rejected with an exception.
 */
using System;
using System.IO;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.OpenSsl;

namespace Oblera.License.Lib;

internal static class RsaUtils
{
    internal static string EncryptWihPublicKey(string clearText, string publicKey)
    {
        var bytesToEncrypt = System.Text.Encoding.UTF8.GetBytes(clearText);
        var encryptEngine = new Pkcs1Encoding(new RsaEngine());

        using var sr = new StringReader(publicKey);
        // The cast throws if the PEM text holds something other than a key.
        var keyParameter = (AsymmetricKeyParameter)new PemReader(sr).ReadObject();
        encryptEngine.Init(true, keyParameter);
        var encrypted = Convert.ToBase64String(encryptEngine.ProcessBlock(bytesToEncrypt, 0, bytesToEncrypt.Length));
        return encrypted;
    }

    internal static string EncryptWithPrivateKey(string clearText, string privateKey)
    {
        var bytesToEncrypt = System.Text.Encoding.UTF8.GetBytes(clearText);
        var encryptEngine = new Pkcs1Encoding(new RsaEngine());

        // The reader is only needed to load the key. The engine keeps the key after the reader is
        // disposed.
        using (var sr = new StringReader(privateKey))
        {
            // The private-key PEM must hold a full key pair, or this cast throws.
            var keyPair = (AsymmetricCipherKeyPair)new PemReader(sr).ReadObject();
            encryptEngine.Init(true, keyPair.Private);
        }

        var encrypted = Convert.ToBase64String(encryptEngine.ProcessBlock(bytesToEncrypt, 0, bytesToEncrypt.Length));
        return encrypted;
    }

    internal static string DecryptWithPrivateKey(string base64Input, string privateKey)
    {
        // Input that is not Base64 throws FormatException. ReadLicense catches every exception
        // here as ObleraLicenseReaderDecryptionFailed.
        var bytesToDecrypt = Convert.FromBase64String(base64Input);

        var decryptEngine = new Pkcs1Encoding(new RsaEngine());

        using (var sr = new StringReader(privateKey))
        {
            var keyPair = (AsymmetricCipherKeyPair)new PemReader(sr).ReadObject();
            decryptEngine.Init(false, keyPair.Private);
        }

        return System.Text.Encoding.UTF8.GetString(decryptEngine.ProcessBlock(bytesToDecrypt, 0, bytesToDecrypt.Length));
    }

    internal static string DecryptWithPublicKey(string base64Input, string publicKey)
    {
        var bytesToDecrypt = Convert.FromBase64String(base64Input);
        var decryptEngine = new Pkcs1Encoding(new RsaEngine());

        using (var sr = new StringReader(publicKey))
        {
            var keyParameter = (AsymmetricKeyParameter)new PemReader(sr).ReadObject();
            decryptEngine.Init(false, keyParameter);
        }

        // A padding mismatch, as with a wrong key, throws instead of returning text.
        return System.Text.Encoding.UTF8.GetString(decryptEngine.ProcessBlock(bytesToDecrypt, 0, bytesToDecrypt.Length));
    }
}
