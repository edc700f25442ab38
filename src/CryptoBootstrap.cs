/*
 * Loads key and IV material from resource strings into two cipher helpers. The Triple DES keyring
 * refuses to encrypt or decrypt until both InitializeKey and InitializeIv have run.
 */
using System;
using System.Linq;

internal static class CryptoBootstrap
{
    internal static void InitializeKey()
    {
        var keyText = ResourceStrings.GetString(11718);
        // Each character becomes one byte by keeping only the low 8 bits of its UTF-16 value. The
        // AES provider on the next line gets base64-decoded bytes instead.
        TripleDesKeyring.SetKeyBytes(keyText.Select(c => (byte)c).ToArray());
        AesXmlProtector.InitializeKeyProvider(Convert.FromBase64String(ResourceStrings.GetString(11553)));
    }

    internal static void InitializeIv()
    {
        var ivText = ResourceStrings.GetString(11548);
        TripleDesKeyring.SetIvBytes(ivText.Select(c => (byte)c).ToArray());
        AesXmlProtector.InitializeIvProvider(Convert.FromBase64String(ResourceStrings.GetString(11543)));
    }
}
