namespace TaltaBex
{
  /// <summary>
  /// A password-protected document: the hash of its password, and a value encrypted with that
  /// password that proves a password right when it decrypts.
  /// </summary>
  public class DallaRex
  {
    public string PasswordHash { get; set; }

    public string PasswordCheck { get; set; }
  }
}
