using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace renvevio.shaim.Services
{
  /// <summary>Encrypts protocol passwords with the account password, for storage in Prefs.xml.</summary>
  public static class CryptographicServices
  {
    private const int SaltLength = 16;

    /// <returns>Base64 of salt and cipher text, safe in an XML attribute.</returns>
    public static string EncryptPassword(string password, string key)
    {
      byte[] salt = new byte[SaltLength];
      using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) {
        rng.GetBytes(salt);
      }
      using (Aes aes = CreateAes(key, salt))
      using (MemoryStream output = new MemoryStream()) {
        output.Write(salt, 0, salt.Length);
        using (CryptoStream crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write)) {
          byte[] plain = Encoding.UTF8.GetBytes(password ?? "");
          crypto.Write(plain, 0, plain.Length);
        }
        return Convert.ToBase64String(output.ToArray());
      }
    }

    /// <returns>The password in clear; "" for an empty cipher text; a mismatch (not an exception) for a wrong key.</returns>
    public static string DecryptPassword(string cipher, string key)
    {
      if (string.IsNullOrEmpty(cipher)) {
        return "";
      }
      try {
        byte[] data = Convert.FromBase64String(cipher);
        byte[] salt = new byte[SaltLength];
        Array.Copy(data, salt, SaltLength);
        using (Aes aes = CreateAes(key, salt))
        using (ICryptoTransform decryptor = aes.CreateDecryptor()) {
          return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, SaltLength, data.Length - SaltLength));
        }
      } catch (CryptographicException) {
        return "";
      } catch (FormatException) {
        return "";
      } catch (ArgumentException) {
        return "";
      }
    }

    private static Aes CreateAes(string key, byte[] salt)
    {
      using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(key ?? "", salt, 1000)) {
        Aes aes = Aes.Create();
        aes.Key = derive.GetBytes(32);
        aes.IV = derive.GetBytes(16);
        return aes;
      }
    }
  }
}
