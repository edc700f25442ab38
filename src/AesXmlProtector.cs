/*
 * Encrypts an XML element to bytes and decrypts bytes back to an element with AES, using a key and
 * IV captured in static delegates. InitializeKeyProvider and InitializeIvProvider must both be
 * called before EncryptXml or DecryptXml, which otherwise throw InvalidOperationException. The
 * captured arrays are shared by every later call.
 */
using System.Security.Cryptography;
using System.Xml.Linq;

internal static class AesXmlProtector
{
    static Func<byte[]>? _getKey;
    static Func<byte[]>? _getIv;

    internal static void InitializeKeyProvider(byte[] key)
    {
        _getKey = () => key;
    }

    internal static void InitializeIvProvider(byte[] iv)
    {
        _getIv = () => iv;
    }

    static public byte[] EncryptXml(XElement element)
    {
        if (_getKey is null || _getIv is null) throw new InvalidOperationException("GetKey and GetIV must not be null.");

        using var aes = Aes.Create();

        using var encryptor = aes.CreateEncryptor(_getKey(), _getIv());

        using var ms = new MemoryStream();
        using var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write);
        element.Save(cs);

        // Writes the final padded block into ms; without it ToArray would lack the last block.
        cs.FlushFinalBlock();
        ms.Position = 0;

        return ms.ToArray();
    }

    static public XElement DecryptXml(byte[] encrypted)
    {
        if (_getKey is null || _getIv is null) throw new InvalidOperationException("GetKey and GetIV must not be null.");

        using var aes = Aes.Create();

        using var decryptor = aes.CreateDecryptor(_getKey(), _getIv());

        using var ms = new MemoryStream();
        using var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Write);
        cs.Write(encrypted);

        cs.FlushFinalBlock();
        // DecryptXml needs this rewind so XElement.Load reads the decrypted bytes from the start.
        ms.Position = 0;

        return XElement.Load(ms);
    }
}
