using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using TaltaBex;

// The small helpers that CyteTroLegacy calls.

internal static class nnlqfn
{
  public static bool nnlqfm(string value) => string.IsNullOrEmpty(value);
}

/// <summary>The encoding of the text that is hashed and encrypted.</summary>
internal static class nnlqfr
{
  public static Encoding nnlqfm() => Encoding.UTF8;
}

/// <summary>The encoding of the text that the legacy hash reads.</summary>
internal static class nnlqhc
{
  public static Encoding nnlqfm() => Encoding.Unicode;
}

/// <summary>The current password hash.</summary>
internal static class nnlqgi
{
  public static HashAlgorithm nnlqfm() => SHA256.Create();
}

/// <summary>The legacy password hash.</summary>
internal static class nnlqhd
{
  public static HashAlgorithm nnlqfm() => MD5.Create();
}

internal static class nnlqgv
{
  public static Exception nnlqfm(string message) => new ArgumentException(message);
}

internal static class nnlqgp
{
  public static string nnlqfm(DallaRex document) => document.PasswordHash;
}

internal static class nnlqgt
{
  public static void nnlqfm(DallaRex document, string passwordHash) => document.PasswordHash = passwordHash;
}

internal static class nnlqgo
{
  public static string nnlqfm(CyteTroBase crypto, DallaRex document) => document.PasswordCheck;
}

/// <summary>Whether the stored check value decrypts with the password.</summary>
internal static class nnlqgr
{
  public static bool nnlqfm(CyteTroBase crypto, string checkValue, string password)
  {
    try
    {
      crypto.Decrypt(checkValue, false, password);
      return true;
    }
    catch (CryptographicException)
    {
      return false;
    }
  }
}

/// <summary>
/// Would read the hidden string table from the assembly's resources. That table is the code hiding
/// its own strings; it is not decoded here and no resource is shipped, so reading it is refused.
/// </summary>
internal static class alowr
{
  public static MemoryStream awfez(Stream resource)
  {
    throw new NotSupportedException("The hidden string table is not decoded.");
  }
}
