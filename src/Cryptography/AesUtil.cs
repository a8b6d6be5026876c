/*
 * Encrypts and decrypts strings with AES using a key and IV supplied by the caller, with Base64
 * wrappers for passing values as text. The string-to-string methods only convert to and from
 * Base64 around the byte-array methods. A value must therefore be decrypted with the same key and
 * IV that encrypted it. GetAesIv returns the random IV generated by a fresh provider.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Utilities.Cryptography
{
  public static class AesUtil
  {
    public static byte[] GetAesIv()
    {
      using (AesCryptoServiceProvider lAes = new AesCryptoServiceProvider())
      {
        return lAes.IV;
      }
    }

    public static string EncryptStringToStringAes(string plainText, byte[] key, byte[] iv)
    {
      return Convert.ToBase64String(EncryptStringToBytesAes(plainText, key, iv));
    }

    public static byte[] EncryptStringToBytesAes(string plainText, byte[] key, byte[] iv)
    {
      // Empty plaintext is rejected as well as null, so an empty string cannot be encrypted and
      // always throws ArgumentNullException.
      if (plainText == null || plainText.Length <= 0)
        throw new ArgumentNullException("plainText");
      if (key == null || key.Length == 0)
        throw new ArgumentNullException("key");
      if (iv == null || iv.Length == 0)
        throw new ArgumentNullException("iv");

      byte[] lEncrypted;
      using (AesCryptoServiceProvider lAes = new AesCryptoServiceProvider())
      {
        lAes.Key = key;
        lAes.IV = iv;

        ICryptoTransform lEncryptor = lAes.CreateEncryptor(lAes.Key, lAes.IV);

        using (MemoryStream lMs = new MemoryStream())
        {
          using (CryptoStream lCs = new CryptoStream(lMs, lEncryptor, CryptoStreamMode.Write))
          {
            // The writer must be disposed before ToArray, because disposing it closes the
            // CryptoStream, which writes the final padded block.
            using (StreamWriter lSw = new StreamWriter(lCs))
              lSw.Write(plainText);

            lEncrypted = lMs.ToArray();
          }
        }
      }

      return lEncrypted;
    }

    public static string DecryptStringFromStringAes(string cipherText, byte[] key, byte[] iv)
    {
      return DecryptStringFromBytesAes(Convert.FromBase64String(cipherText), key, iv);
    }

    public static string DecryptStringFromBytesAes(byte[] cipherText, byte[] key, byte[] iv)
    {
      if (cipherText == null || cipherText.Length == 0)
        throw new ArgumentNullException("cipherText");
      if (key == null || key.Length == 0)
        throw new ArgumentNullException("key");
      if (iv == null || iv.Length == 0)
        throw new ArgumentNullException("iv");

      string lPlaintext;
      using (AesCryptoServiceProvider lAes = new AesCryptoServiceProvider())
      {
        lAes.Key = key;
        lAes.IV = iv;

        ICryptoTransform lDecryptor = lAes.CreateDecryptor(lAes.Key, lAes.IV);

        using (MemoryStream lMs = new MemoryStream(cipherText))
        {
          using (CryptoStream lCs = new CryptoStream(lMs, lDecryptor, CryptoStreamMode.Read))
          {
            // StreamReader and StreamWriter both default to UTF-8, so text round-trips unchanged;
            // a wrong key or IV usually throws CryptographicException during padding removal.
            using (StreamReader lSr = new StreamReader(lCs))
              lPlaintext = lSr.ReadToEnd();
          }
        }
      }

      return lPlaintext;
    }
  }
}
