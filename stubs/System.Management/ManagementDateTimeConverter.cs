// Stand-in for the System.Management package, whose every member throws off Windows: the CIM
// datetime converter.
using System.Globalization;

namespace System.Management
{
    public static class ManagementDateTimeConverter
    {
        /// <summary>
        /// Reads a CIM datetime, yyyyMMddHHmmss.ffffff followed by the offset from UTC in minutes
        /// (for example 20240102030405.123456+060), as local time.
        /// </summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            DateTime time = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            int offsetMinutes = int.Parse(dmtfDate.Substring(21, 4), CultureInfo.InvariantCulture);
            return DateTime.SpecifyKind(time.AddMinutes(-offsetMinutes), DateTimeKind.Utc).ToLocalTime();
        }
    }
}
