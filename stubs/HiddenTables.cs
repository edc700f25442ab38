// Stand-in for the hidden string and number tables (ResourceStrings, ResourceArrays). The originals
// are not part of this source and are not recreated: nothing here decodes anything, and no text or
// number of the originals is held. The four cipher ids get key material derived from the id alone,
// every other string id gives a placeholder naming the id, and every number is 0.
using System.Security.Cryptography;
using System.Text;

internal static class ResourceStrings
{
    internal static string GetString(int id) => id switch
    {
        11718 => KeyChars(id, 24),
        11548 => KeyChars(id, 8),
        11553 => Convert.ToBase64String(Derive(id, 32)),
        11543 => Convert.ToBase64String(Derive(id, 16)),
        _ => "ResourceStrings[" + id + "]"
    };

    private static string KeyChars(int id, int length) => new(Derive(id, length).Select(b => (char)b).ToArray());

    private static byte[] Derive(int id, int length) => SHA256.HashData(Encoding.UTF8.GetBytes("ResourceStrings:" + id)).Take(length).ToArray();
}

internal static class ResourceArrays
{
    internal static int GetInt(int id) => 0;
}
