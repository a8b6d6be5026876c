namespace Utilities.Cryptography
{
  public static class ProfileUnityAesUtil
  {
    // WARNING: If you change this key and/or IV then you won't be able to decrypt data that you encrypted using the old key/IV.
    // One must do this responsibly.  Write a utility to decrypt your data with the old key/IV, first then change the key and
    // encrypt with the new key (keys).
    // Placeholder values: supply the real 32-byte key and 16-byte IV.
    private static readonly byte[] nothingToSeeHere1 = new byte[32];
    private static readonly byte[] nothingToSeeHere2 = new byte[16];

    public static string EncryptStringToStringAes(string plainText)
    {
      return AesUtil.EncryptStringToStringAes(plainText, nothingToSeeHere1, nothingToSeeHere2);
    }

    public static byte[] EncryptStringToBytesAes(string plainText)
    {
      return AesUtil.EncryptStringToBytesAes(plainText, nothingToSeeHere1, nothingToSeeHere2);
    }

    public static string DecryptStringFromStringAes(string cipherText)
    {
      return AesUtil.DecryptStringFromStringAes(cipherText, nothingToSeeHere1, nothingToSeeHere2);
    }

    public static string DecryptStringFromBytesAes(byte[] cipherText)
    {
      return AesUtil.DecryptStringFromBytesAes(cipherText, nothingToSeeHere1, nothingToSeeHere2);
    }
  }
}
