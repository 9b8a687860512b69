/*
 * Encrypts and decrypts strings and byte arrays with Rijndael, using a key and IV derived from a
 * password by PBKDF2, and hashes and verifies passwords against a document. Each encryption draws
 * a random 8-byte salt and writes it unencrypted ahead of the ciphertext. Decryption reads those 8
 * bytes back to derive the same key. Message texts and the default password come from
 * ResourceStrings, whose StringTable is built once from an embedded resource. DelegateBinder
 * unmasks XOR-masked metadata tokens, resolves them to a method or constructor, a delegate type
 * and a static field, and stores a delegate in that field.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
namespace TaltaBex
{
  public class CyteTroLegacy : CyteTroBase
  {
    /// <summary>
    /// Returns the default password when useDefaultPassword is set, otherwise the given one, or an
    /// empty string for null; every caller then passes the result to ValidatePassword, which
    /// rejects it if empty.
    /// </summary>
    private string GetEffectivePassword(bool useDefaultPassword, string password)
    {
      string result = string.Empty;
      if (useDefaultPassword)
      {
        result = this.defaultPassword;
      }
      else if (password != null)
      {
        result = password;
      }
      return result;
    }

    /// <summary>
    /// Null or empty text returns an empty string without checking the password. Otherwise the
    /// result is Base64 of the 8 salt bytes followed by the ciphertext of the UTF-8 text, which is
    /// the layout Decrypt(string) reads.
    /// </summary>
    public override string Encrypt(string plainText, bool useDefaultPassword, string password)
    {
      string result;
      if (string.IsNullOrEmpty(plainText))
      {
        result = string.Empty;
      }
      else
      {
        string effectivePassword = this.GetEffectivePassword(useDefaultPassword, password);
        this.ValidatePassword(effectivePassword);
        // A salt size of 8 makes the derivation generate a random salt, so encrypting the same
        // text twice gives different output.
        Rfc2898DeriveBytes rfc2898DeriveBytes = new Rfc2898DeriveBytes(effectivePassword, 8);
        byte[] bytes = Encoding.UTF8.GetBytes(plainText);
        MemoryStream memoryStream = new MemoryStream();
        try
        {
          CryptoStream cryptoStream = new CryptoStream(memoryStream, this.CreateRijndael(rfc2898DeriveBytes).CreateEncryptor(), CryptoStreamMode.Write);
          try
          {
            // The salt is written to the memory stream directly, not through the encryptor, so it
            // stays in clear as the first 8 bytes.
            memoryStream.Write(rfc2898DeriveBytes.Salt, 0, rfc2898DeriveBytes.Salt.Length);
            cryptoStream.Write(bytes, 0, bytes.Length);
            // FlushFinalBlock writes the padded last block; reading the memory stream before this
            // would drop the tail of the ciphertext.
            cryptoStream.FlushFinalBlock();
            result = Convert.ToBase64String(memoryStream.ToArray());
          }
          finally
          {
            if (cryptoStream != null)
            {
              cryptoStream.Dispose();
            }
          }
        }
        finally
        {
          if (memoryStream != null)
          {
            memoryStream.Dispose();
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Null or empty input comes back as the same reference. Otherwise the output is the raw salt
    /// plus ciphertext, with no Base64 step.
    /// </summary>
    public override byte[] Encrypt(byte[] plainBytes, bool useDefaultPassword, string password)
    {
      byte[] result;
      if (plainBytes == null || plainBytes.Length == 0)
      {
        result = plainBytes;
      }
      else
      {
        string effectivePassword = this.GetEffectivePassword(useDefaultPassword, password);
        this.ValidatePassword(effectivePassword);
        Rfc2898DeriveBytes rfc2898DeriveBytes = new Rfc2898DeriveBytes(effectivePassword, 8);
        MemoryStream memoryStream = new MemoryStream();
        try
        {
          CryptoStream cryptoStream = new CryptoStream(memoryStream, this.CreateRijndael(rfc2898DeriveBytes).CreateEncryptor(), CryptoStreamMode.Write);
          try
          {
            memoryStream.Write(rfc2898DeriveBytes.Salt, 0, rfc2898DeriveBytes.Salt.Length);
            cryptoStream.Write(plainBytes, 0, plainBytes.Length);
            cryptoStream.FlushFinalBlock();
            result = memoryStream.ToArray();
          }
          finally
          {
            if (cryptoStream != null)
            {
              cryptoStream.Dispose();
            }
          }
        }
        finally
        {
          if (memoryStream != null)
          {
            memoryStream.Dispose();
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Decodes the Base64 text, takes its first 8 bytes as the salt to rebuild the key and IV, and
    /// decrypts the rest as UTF-8. A wrong password usually fails the padding check in
    /// FlushFinalBlock with a CryptographicException, which CheckValueDecrypts relies on.
    /// </summary>
    public override string Decrypt(string cipherText, bool useDefaultPassword, string password)
    {
      string result;
      if (string.IsNullOrEmpty(cipherText))
      {
        result = string.Empty;
      }
      else
      {
        string effectivePassword = this.GetEffectivePassword(useDefaultPassword, password);
        this.ValidatePassword(effectivePassword);
        // Invalid Base64 raises a FormatException here, and fewer than 8 decoded bytes raise an
        // ArgumentException.
        byte[] cipherBytes = this.GetCipherBytes(cipherText);
        Rfc2898DeriveBytes rfc2898DeriveBytes = new Rfc2898DeriveBytes(effectivePassword, this.GetSalt(cipherBytes));
        MemoryStream memoryStream = new MemoryStream();
        try
        {
          CryptoStream cryptoStream = new CryptoStream(memoryStream, this.CreateRijndael(rfc2898DeriveBytes).CreateDecryptor(), CryptoStreamMode.Write);
          try
          {
            // Offset 8 skips the salt prefix, so only the bytes after it reach the decryptor.
            cryptoStream.Write(cipherBytes, 8, cipherBytes.Length - 8);
            cryptoStream.FlushFinalBlock();
            result = Encoding.UTF8.GetString(memoryStream.ToArray());
          }
          finally
          {
            if (cryptoStream != null)
            {
              cryptoStream.Dispose();
            }
          }
        }
        finally
        {
          if (memoryStream != null)
          {
            memoryStream.Dispose();
          }
        }
      }
      return result;
    }

    public override byte[] Decrypt(byte[] cipherBytes, bool useDefaultPassword, string password)
    {
      byte[] result;
      if (cipherBytes == null || cipherBytes.Length == 0)
      {
        result = cipherBytes;
      }
      else
      {
        string effectivePassword = this.GetEffectivePassword(useDefaultPassword, password);
        this.ValidatePassword(effectivePassword);
        // The length check follows password validation, so a missing password is reported before a
        // too-short input.
        if (cipherBytes.Length < 8)
        {
          throw new ArgumentException(ResourceStrings.Get(5220));
        }
        Rfc2898DeriveBytes rfc2898DeriveBytes = new Rfc2898DeriveBytes(effectivePassword, this.GetSalt(cipherBytes));
        MemoryStream memoryStream = new MemoryStream();
        try
        {
          CryptoStream cryptoStream = new CryptoStream(memoryStream, this.CreateRijndael(rfc2898DeriveBytes).CreateDecryptor(), CryptoStreamMode.Write);
          try
          {
            cryptoStream.Write(cipherBytes, 8, cipherBytes.Length - 8);
            cryptoStream.FlushFinalBlock();
            result = memoryStream.ToArray();
          }
          finally
          {
            if (cryptoStream != null)
            {
              cryptoStream.Dispose();
            }
          }
        }
        finally
        {
          if (memoryStream != null)
          {
            memoryStream.Dispose();
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Treats a null password as empty, hashes its UTF-8 bytes with SHA-256, and formats the 32
    /// bytes with BitConverter.ToString, which gives 32 hex pairs with a separator between each
    /// pair. The Replace then removes occurrences of a string-table entry from that text.
    /// </summary>
    public override string GetPasswordHash(string password, string salt = "")
    {
      if (password == null)
      {
        password = string.Empty;
      }
      byte[] inputBytes = Encoding.UTF8.GetBytes(password);
      return BitConverter.ToString(SHA256.Create().ComputeHash(inputBytes)).Replace(ResourceStrings.Get(5210), "");
    }

    /// <summary>
    /// Accepts the password only if the stored hash equals either the SHA-256 form or the legacy
    /// MD5 form, and the stored check value also decrypts with it. On success with the legacy form,
    /// document.PasswordHash is overwritten with the SHA-256 form.
    /// </summary>
    public override bool VerifyPassword(DallaRex document, string inputPassword)
    {
      string legacyHash = this.GetLegacyPasswordHash(inputPassword);
      string passwordHash = this.GetPasswordHash(inputPassword, "");
      bool result = false;
      if (document.PasswordHash == passwordHash || document.PasswordHash == legacyHash)
      {
        result = this.CheckValueDecrypts(document.PasswordCheck, inputPassword);
      }
      // The hash is upgraded only after full success, so a failed attempt never changes the stored
      // hash.
      if (result && document.PasswordHash != passwordHash)
      {
        document.PasswordHash = passwordHash;
      }
      return result;
    }

    /// <summary>Whether the stored check value decrypts with the password.</summary>
    private bool CheckValueDecrypts(string checkValue, string password)
    {
      // Only a CryptographicException counts as failure. A null or empty check value returns
      // without decrypting and counts as success. Format and argument errors from a malformed
      // value propagate.
      try
      {
        this.Decrypt(checkValue, false, password);
        return true;
      }
      catch (CryptographicException)
      {
        return false;
      }
    }

    /// <summary>
    /// Copies the first 8 bytes. Both callers ensure at least 8 bytes first: the string path
    /// through GetCipherBytes, the byte path through its own check.
    /// </summary>
    private byte[] GetSalt(byte[] cipherBytes)
    {
      byte[] salt = new byte[8];
      for (int i = 0; i < salt.Length; i++)
      {
        salt[i] = cipherBytes[i];
      }
      return salt;
    }

    private byte[] GetCipherBytes(string cipherText)
    {
      byte[] cipherBytes = Convert.FromBase64String(cipherText);
      if (cipherBytes.Length < 8)
      {
        throw new ArgumentException(ResourceStrings.Get(5220));
      }
      return cipherBytes;
    }

    private void ValidatePassword(string password)
    {
      if (string.IsNullOrEmpty(password))
      {
        throw new ArgumentException(ResourceStrings.Get(5232));
      }
    }

    /// <summary>
    /// Key bytes are taken before IV bytes from the same derivation stream. With Rijndael's default
    /// 256-bit key and 128-bit block, that is 32 key bytes, then the next 16 bytes as the IV.
    /// Encrypt and decrypt must keep this order to get matching values.
    /// </summary>
    private Rijndael CreateRijndael(DeriveBytes deriveBytes)
    {
      Rijndael rijndael = Rijndael.Create();
      rijndael.Key = deriveBytes.GetBytes(rijndael.KeySize / 8);
      rijndael.IV = deriveBytes.GetBytes(rijndael.BlockSize / 8);
      return rijndael;
    }

    /// <summary>
    /// Treats a null password as empty and hashes its UTF-16LE bytes (Encoding.Unicode) with MD5.
    /// The result is formatted the same way as GetPasswordHash, so VerifyPassword can compare it
    /// with the stored hash.
    /// </summary>
    [Obsolete("Deprecated, only used for downlevel compatibility")]
    private string GetLegacyPasswordHash(string password)
    {
      if (password == null)
      {
        password = string.Empty;
      }
      byte[] inputBytes = Encoding.Unicode.GetBytes(password);
      return BitConverter.ToString(MD5.Create().ComputeHash(inputBytes)).Replace(ResourceStrings.Get(5122), "");
    }

    /// <summary>
    /// Set by the field initializer for each instance, so creating the first instance also builds
    /// the StringTable.
    /// </summary>
    private readonly string defaultPassword = ResourceStrings.Get(5132);
  }
}

internal sealed class ResourceStrings
{
  /// <summary>
  /// Uses the Dictionary indexer, so an unknown key throws KeyNotFoundException.
  /// </summary>
  public static string Get(int offset)
  {
    return StringTable.Instance.GetString(offset);
  }

  /// <summary>
  /// XORs each character of a fixed string with 101 and with key, walking from the last character
  /// to the first. StringTable calls it with key 0 to get the name of the manifest resource it
  /// loads.
  /// </summary>
  public static string GetResourceName(int key)
  {
    char[] array = "\")2,,".ToCharArray();
    int num = array.Length;
    while ((num = num - 1) >= 0)
    {
      array[num] = (char)(array[num] ^ 101 ^ key);
    }
    return new string(array);
  }

  private sealed class StringTable
  {
    /// <summary>
    /// nameDecoder must be assigned before Instance is created, because the private constructor
    /// calls it; in the reverse order it would still be null.
    /// </summary>
    static StringTable()
    {
      nameDecoder = new NameDecoder(GetResourceName);
      Instance = new StringTable();
    }

    private StringTable()
    {
      // The resource named by nameDecoder(0) goes through StringTableResource.Read, and the
      // resulting stream is parsed as back-to-back length-prefixed BinaryReader strings until its
      // end.
      MemoryStream manifestResourceStream = StringTableResource.Read(typeof(StringTable).GetTypeInfo().Assembly.GetManifestResourceStream(nameDecoder(0)));
      this.strings = new Dictionary<int, string>();
      long length = manifestResourceStream.Length;
      BinaryReader binaryReader = new BinaryReader(manifestResourceStream);
      while (manifestResourceStream.Position < length)
      {
        // Position is read before ReadString advances it, because arguments are evaluated left to
        // right. A string starting at byte 0 gets key 17 ^ 5188 = 5205. XOR with a constant maps
        // distinct positions to distinct keys, so Add never meets a duplicate.
        this.strings.Add(((int)manifestResourceStream.Position + 17) ^ 5188, binaryReader.ReadString());
      }
    }

    public string GetString(int offset)
    {
      return this.strings[offset];
    }

    private static readonly NameDecoder nameDecoder;

    public static readonly StringTable Instance;

    private Dictionary<int, string> strings;
  }

  private delegate string NameDecoder(int key);
}

internal class DelegateBinder
{
  private static ModuleHandle moduleHandle;

  static DelegateBinder()
  {
    moduleHandle = typeof(DelegateBinder).Assembly.ManifestModule.ModuleHandle;
  }

  /// <summary>
  /// Removes the XOR mask from each token, then resolves a delegate type, a method and a field in
  /// this assembly's manifest module. The type and field masks are the same as in BindConstructor,
  /// but the method mask differs.
  /// </summary>
  public static void BindMethod(int typeToken, int methodToken, int fieldToken)
  {
    typeToken ^= 190375064;
    methodToken ^= 1737098199;
    fieldToken ^= 1580788798;
    RuntimeTypeHandle runtimeTypeHandle = moduleHandle.ResolveTypeHandle(typeToken);
    RuntimeMethodHandle runtimeMethodHandle = moduleHandle.ResolveMethodHandle(methodToken);
    FieldInfo fieldFromHandle = FieldInfo.GetFieldFromHandle(moduleHandle.ResolveFieldHandle(fieldToken));
    Type type = Type.GetTypeFromHandle(runtimeTypeHandle);
    MethodInfo methodInfo = (MethodInfo)MethodBase.GetMethodFromHandle(runtimeMethodHandle);
    BindMethod(fieldFromHandle, type, methodInfo);
  }

  public static void BindConstructor(int typeToken, int methodToken, int fieldToken)
  {
    typeToken ^= 190375064;
    methodToken ^= 1979299079;
    fieldToken ^= 1580788798;
    RuntimeTypeHandle runtimeTypeHandle = moduleHandle.ResolveTypeHandle(typeToken);
    RuntimeMethodHandle runtimeMethodHandle = moduleHandle.ResolveMethodHandle(methodToken);
    FieldInfo fieldFromHandle = FieldInfo.GetFieldFromHandle(moduleHandle.ResolveFieldHandle(fieldToken));
    Type type = Type.GetTypeFromHandle(runtimeTypeHandle);
    ConstructorInfo constructorInfo = (ConstructorInfo)MethodBase.GetMethodFromHandle(runtimeMethodHandle);
    BindConstructor(fieldFromHandle, type, constructorInfo);
  }

  /// <summary>
  /// A static method is bound directly with CreateDelegate to the field's own type, and
  /// delegateType plays no part. For an instance method, the dynamic method takes the target as its
  /// first parameter. For example, int M(string) on a class becomes (object, string) returning int.
  /// </summary>
  private static void BindMethod(FieldInfo field, Type delegateType, MethodInfo method)
  {
    if (method.IsStatic)
    {
      field.SetValue(null, Delegate.CreateDelegate(field.FieldType, method));
      return;
    }
    ParameterInfo[] parameters = method.GetParameters();
    int count = parameters.Length + 1;
    Type[] parameterTypes = new Type[count];
    // A value-type target is passed by reference so the call acts on the caller's value rather
    // than on a boxed copy.
    parameterTypes[0] = (method.DeclaringType.IsValueType ? method.DeclaringType.MakeByRefType() : typeof(object));
    for (int i = 1; i < count; i++)
    {
      parameterTypes[i] = parameters[i - 1].ParameterType;
    }
    // Owner delegateType with skipVisibility true lets the emitted code call members that are not
    // public.
    DynamicMethod dynamicMethod = new DynamicMethod(string.Empty, method.ReturnType, parameterTypes, delegateType, true);
    ILGenerator ilgenerator = dynamicMethod.GetILGenerator();
    ilgenerator.Emit(OpCodes.Ldarg_0);
    EmitLoadArguments(ilgenerator, 1, count);
    // Whether callvirt or call is used depends on the field's assembly visibility, not on the
    // method.
    ilgenerator.Emit(field.IsAssembly ? OpCodes.Callvirt : OpCodes.Call, method);
    ilgenerator.Emit(OpCodes.Ret);
    Delegate value = dynamicMethod.CreateDelegate(delegateType);
    field.SetValue(null, value);
  }

  /// <summary>
  /// Builds a dynamic method with the constructor's parameter types that runs newobj and returns
  /// the new instance, typed as the declaring type.
  /// </summary>
  private static void BindConstructor(FieldInfo field, Type delegateType, ConstructorInfo constructor)
  {
    ParameterInfo[] parameters = constructor.GetParameters();
    int count = parameters.Length;
    Type[] parameterTypes = new Type[count];
    for (int i = 0; i < count; i++)
    {
      parameterTypes[i] = parameters[i].ParameterType;
    }
    DynamicMethod dynamicMethod = new DynamicMethod(string.Empty, constructor.DeclaringType, parameterTypes, delegateType, true);
    ILGenerator ilgenerator = dynamicMethod.GetILGenerator();
    EmitLoadArguments(ilgenerator, 0, count);
    ilgenerator.Emit(OpCodes.Newobj, constructor);
    ilgenerator.Emit(OpCodes.Ret);
    Delegate value = dynamicMethod.CreateDelegate(delegateType);
    field.SetValue(null, value);
  }

  /// <summary>
  /// Emits loads for arguments first to end-1, using the short opcodes for 0 to 3 and ldarg.s with
  /// a one-byte index beyond that. For example, first=1, end=3 emits ldarg.1 then ldarg.2.
  /// </summary>
  private static void EmitLoadArguments(ILGenerator generator, int first, int end)
  {
    for (int i = first; i < end; i++)
    {
      switch (i)
      {
      case 0:
        generator.Emit(OpCodes.Ldarg_0);
        break;
      case 1:
        generator.Emit(OpCodes.Ldarg_1);
        break;
      case 2:
        generator.Emit(OpCodes.Ldarg_2);
        break;
      case 3:
        generator.Emit(OpCodes.Ldarg_3);
        break;
      default:
        generator.Emit(OpCodes.Ldarg_S, (byte)i);
        break;
      }
    }
  }
}
