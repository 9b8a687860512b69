using System;
using System.IO;

/// <summary>
/// Would read the hidden string table from the assembly's resources. That table is the code hiding
/// its own strings; it is not decoded here and no resource is shipped, so reading it is refused.
/// </summary>
internal static class StringTableResource
{
  public static MemoryStream Read(Stream resource)
  {
    throw new NotSupportedException("The hidden string table is not decoded.");
  }
}
