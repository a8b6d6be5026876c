/*
 * Round-trips text through the AES helpers, once with a test key and a fresh IV and once through
 * the wrapper that holds its own key, and checks that empty text, an empty key, a null IV or empty
 * cipher bytes are each refused with ArgumentNullException.
 */
using System;
using Utilities.Cryptography;
using Xunit;

namespace Utilities.Tests
{
    public class AesUtilTests
    {
        /// <summary>
        /// Fixed test key read from Base64, shared by the tests here.
        /// </summary>
        private static readonly byte[] Key = Convert.FromBase64String("MDEyMzQ1Njc4OWFiY2RlZjAxMjM0NTY3ODlhYmNkZWY=");

        [Fact]
        public void EncryptThenDecrypt_GivesTheTextBack()
        {
            var iv = AesUtil.GetAesIv();

            var cipherText = AesUtil.EncryptStringToStringAes("plain text", Key, iv);

            Assert.NotEqual("plain text", cipherText);
            // Decryption needs the same key and IV that encrypted the text.
            Assert.Equal("plain text", AesUtil.DecryptStringFromStringAes(cipherText, Key, iv));
        }

        [Fact]
        public void FixedKeyWrapper_DecryptsWhatItEncrypts()
        {
            var cipherBytes = ProfileUnityAesUtil.EncryptStringToBytesAes("plain text");

            Assert.Equal("plain text", ProfileUnityAesUtil.DecryptStringFromBytesAes(cipherBytes));
            // The string overload takes the cipher bytes as Base64, so the same bytes decrypt
            // either way.
            Assert.Equal("plain text", ProfileUnityAesUtil.DecryptStringFromStringAes(Convert.ToBase64String(cipherBytes)));
        }

        [Fact]
        public void EmptyTextKeyOrIv_Throws()
        {
            var iv = AesUtil.GetAesIv();

            Assert.Throws<ArgumentNullException>(() => AesUtil.EncryptStringToBytesAes("", Key, iv));
            Assert.Throws<ArgumentNullException>(() => AesUtil.EncryptStringToBytesAes("text", new byte[0], iv));
            Assert.Throws<ArgumentNullException>(() => AesUtil.EncryptStringToBytesAes("text", Key, null));
            Assert.Throws<ArgumentNullException>(() => AesUtil.DecryptStringFromBytesAes(new byte[0], Key, iv));
        }
    }
}
