using System;
using System.Security.Cryptography;
using System.Text;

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
      var keyBytes = bytes;
      _getKey = () => keyBytes;
   }

   internal static void SetIvBytes(byte[] bytes)
   {
      var ivBytes = bytes;
      _getIv = () => ivBytes;
   }

   /// <summary>
   /// Encrypts a plain-text string and returns the result as base64, safe for storage.
   /// </summary>
   internal static string EncryptString(string plainText)
   {
      EnsureInitialized();
      using var tripleDes = TripleDES.Create();
      using var encryptor = tripleDes.CreateEncryptor(_getKey(), _getIv());
      var plainBytes = Encoding.UTF8.GetBytes(plainText);
      var encryptedBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
      var result = Convert.ToBase64String(encryptedBytes);
      return result;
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
      var result = Encoding.UTF8.GetString(plainBytes);
      return result;
   }

   private static void EnsureInitialized()
   {
      if (_getKey == null || _getIv == null)
         throw new InvalidOperationException(ResourceStrings.GetString(11766));
   }
}
