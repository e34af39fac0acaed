using System.Security.Cryptography;
using System.Text;

namespace Pos.Shared
{
  public static class UtilCrypto
  {
    private const string Salt = "Pos.Shared.UtilCrypto";

    /// <summary>
    /// MD5 of the UTF-8 text as 32 lower-case hex digits.
    /// </summary>
    public static string ComputeMd5(string text)
    {
      return ComputeMd5(Encoding.UTF8.GetBytes(text ?? string.Empty));
    }

    /// <summary>
    /// MD5 of the bytes as 32 lower-case hex digits.
    /// </summary>
    public static string ComputeMd5(byte[] bytes)
    {
      using (var md5 = MD5.Create())
      {
        var hash = md5.ComputeHash(bytes);
        var sb = new StringBuilder(hash.Length * 2);
        foreach (var b in hash) sb.Append(b.ToString("x2"));
        return sb.ToString();
      }
    }

    /// <summary>
    /// MD5 of the text with the application's salt, so it cannot be computed from the text alone (order passes).
    /// </summary>
    public static string ComputeMd5WithSalt(string text)
    {
      return ComputeMd5(Salt + text);
    }
  }
}
