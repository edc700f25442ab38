using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Key and IV must both be set before encrypting or decrypting; EnsureInitialized throws otherwise.
/// </summary>
internal static class TripleDesKeyring
{
   /// <summary>
   /// Delivers the TDES key for local encryption and decryption operations.
   /// </summary>
   private static Func<byte[]> _getKey;
   /// <summary>
   /// Delivers the TDES IV for local encryption and decryption operations.
   /// </summary>
   private static Func<byte[]> _getIv;

   internal static void SetKeyBytes(byte[] bytes)
   {
      // The lambda keeps this array reference, so later changes to the array change the key.
      _getKey = () => bytes;
   }

   internal static void SetIvBytes(byte[] bytes)
   {
      _getIv = () => bytes;
   }

   /// <summary>
   /// Encrypts a plain-text string and returns the result as base64, safe for storage.
   /// </summary>
   internal static string EncryptString(string plainText)
   {
      EnsureInitialized();
      using var tripleDes = TripleDES.Create();
      // Key and IV are read on every call, so a later SetKeyBytes applies to subsequent
      // operations.
      using var encryptor = tripleDes.CreateEncryptor(_getKey(), _getIv());
      var plainBytes = Encoding.UTF8.GetBytes(plainText);
      // Padding rounds output up to whole 8-byte blocks: 5 bytes become 8, 8 bytes become 16.
      var encryptedBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
      return Convert.ToBase64String(encryptedBytes);
   }

   /// <summary>
   /// Decrypts a base64-encoded encrypted string back to plain text.
   /// </summary>
   internal static string DecryptString(string encryptedText)
   {
      EnsureInitialized();
      using var tripleDes = TripleDES.Create();
      using var decryptor = tripleDes.CreateDecryptor(_getKey(), _getIv());
      var encryptedBytes = Convert.FromBase64String(encryptedText);
      var plainBytes = decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
      return Encoding.UTF8.GetString(plainBytes);
   }

   private static void EnsureInitialized()
   {
      if (_getKey == null || _getIv == null)
         throw new InvalidOperationException(ResourceStrings.GetString(11766));
   }
}
