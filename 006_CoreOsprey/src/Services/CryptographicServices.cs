using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace renvevio.shaim.Services
{
  /// <summary>Encrypts protocol passwords with the account password, and hashes account passwords, for storage in Prefs.xml.</summary>
  public static class CryptographicServices
  {
    private const int SaltLength = 16;
    // Keys and hashes are salted PBKDF2 with HMAC-SHA256 and this many rounds; such a cipher text or hash begins
    // with CurrentForm.  Cipher texts without it (base64 has no ':') were made with 1000 rounds of HMAC-SHA1.
    private const int Rounds = 10000;
    private const string CurrentForm = "2:";

    /// <returns>CurrentForm and the base64 of salt and cipher text, safe in an XML attribute.</returns>
    public static string EncryptPassword(string password, string key)
    {
      byte[] salt = NewSalt();
      using (Aes aes = CreateAes(key, salt, true))
      using (MemoryStream output = new MemoryStream()) {
        // The salt is written in the clear ahead of the cipher text. DecryptPassword reads the
        // first SaltLength bytes back as the salt and decrypts only the rest.
        output.Write(salt, 0, salt.Length);
        using (CryptoStream crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write)) {
          byte[] plain = Encoding.UTF8.GetBytes(password ?? "");
          crypto.Write(plain, 0, plain.Length);
        }
        // ToArray runs after the CryptoStream is disposed, because disposing it writes the final
        // padded block. Reading the stream inside the inner using would drop that block.
        return CurrentForm + Convert.ToBase64String(output.ToArray());
      }
    }

    /// <returns>The password in clear; "" for an empty cipher text; a mismatch (not an exception) for a wrong key.</returns>
    public static string DecryptPassword(string cipher, string key)
    {
      if (string.IsNullOrEmpty(cipher)) {
        return "";
      }
      try {
        bool current = cipher.StartsWith(CurrentForm, StringComparison.Ordinal);
        // Text without the CurrentForm prefix is decoded whole and handled as the older form.
        byte[] data = Convert.FromBase64String(current ? cipher.Substring(CurrentForm.Length) : cipher);
        byte[] salt = new byte[SaltLength];
        Array.Copy(data, salt, SaltLength);
        using (Aes aes = CreateAes(key, salt, current))
        using (ICryptoTransform decryptor = aes.CreateDecryptor()) {
          // Decryption starts past the salt. A wrong key usually fails the padding check, and the
          // catch below turns that into "".
          return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, SaltLength, data.Length - SaltLength));
        }
      } catch (CryptographicException) {
        return "";
      } catch (FormatException) {
        return "";
      } catch (ArgumentException) {
        // This also covers data shorter than SaltLength bytes, where Array.Copy or
        // TransformFinalBlock rejects the lengths.
        return "";
      }
    }

    /// <returns>CurrentForm, the salt and the hash of an account password, for Prefs.xml.</returns>
    public static string HashPassword(string password)
    {
      return HashPassword(password, NewSalt());
    }

    /// <returns>Whether the hash is HashPassword's of this password (false for any other form).</returns>
    public static bool IsPasswordHash(string hash, string password)
    {
      try {
        // The 24 characters after CurrentForm are the base64 of the 16-byte salt: 16 bytes make 6
        // groups of 3, so 24 characters with "==" padding. The hash is recomputed with that salt
        // and the whole string compared. A full hash is 2 + 24 + 44 = 70 characters.
        return hash != null && hash.StartsWith(CurrentForm, StringComparison.Ordinal) && hash == HashPassword(password, Convert.FromBase64String(hash.Substring(CurrentForm.Length, 24)));
      } catch (FormatException) {
        return false;
      } catch (ArgumentException) {
        return false;
      }
    }

    private static string HashPassword(string password, byte[] salt)
    {
      using (Rfc2898DeriveBytes derive = Derive(password, salt)) {
        return CurrentForm + Convert.ToBase64String(salt) + Convert.ToBase64String(derive.GetBytes(32));
      }
    }

    private static byte[] NewSalt()
    {
      byte[] salt = new byte[SaltLength];
      using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) {
        rng.GetBytes(salt);
      }
      return salt;
    }

    private static Rfc2898DeriveBytes Derive(string secret, byte[] salt)
    {
      return new Rfc2898DeriveBytes(secret ?? "", salt, Rounds, HashAlgorithmName.SHA256);
    }

    private static Aes CreateAes(string key, byte[] salt, bool current)
    {
      using (Rfc2898DeriveBytes derive = current ? Derive(key, salt) : new Rfc2898DeriveBytes(key ?? "", salt, 1000)) {
        Aes aes = Aes.Create();
        // Key and IV are read in this order from one derivation stream. The first 32 bytes are the
        // key and the next 16 the IV, so swapping them would break every stored cipher text.
        aes.Key = derive.GetBytes(32);
        aes.IV = derive.GetBytes(16);
        return aes;
      }
    }
  }
}
