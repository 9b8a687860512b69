namespace TaltaBex
{
  /// <summary>
  /// Encrypts and decrypts with a password, and hashes and verifies passwords.
  /// </summary>
  public abstract class CyteTroBase
  {
    public abstract string Encrypt(string plainText, bool useDefaultPassword, string password);

    public abstract byte[] Encrypt(byte[] plainBytes, bool useDefaultPassword, string password);

    public abstract string Decrypt(string cipherText, bool useDefaultPassword, string password);

    public abstract byte[] Decrypt(byte[] cipherBytes, bool useDefaultPassword, string password);

    public abstract string GetPasswordHash(string password, string salt = "");

    public abstract bool VerifyPassword(DallaRex document, string inputPassword);
  }
}
