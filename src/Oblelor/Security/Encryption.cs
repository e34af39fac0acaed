using System;
using System.Security.Cryptography;
using System.Text;

namespace Oblelor.Security
{
  /// <summary>
  /// Symmetric encryption (AES) of short texts such as ids put in links. The key and IV are derived from the application's
  /// pass phrase, so the same text always gives the same result (a link stays the same).
  /// </summary>
  public static class Encryption
  {
    private const string PassPhrase = "Oblelor.Security.Encryption";
    private static readonly byte[] Salt = Encoding.UTF8.GetBytes("Oblelor-Salt-2016");

    /// <summary>
    /// The text encrypted, in Base64.
    /// </summary>
    public static string Encrypt(string text)
    {
      if (text == null) return null;
      using (var derive = new Rfc2898DeriveBytes(PassPhrase, Salt, 1000))
      using (var aes = Aes.Create())
      {
        aes.Key = derive.GetBytes(32);
        aes.IV = derive.GetBytes(16);
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        using (var encryptor = aes.CreateEncryptor())
        {
          var bytes = Encoding.UTF8.GetBytes(text);
          return Convert.ToBase64String(encryptor.TransformFinalBlock(bytes, 0, bytes.Length));
        }
      }
    }
  }
}
