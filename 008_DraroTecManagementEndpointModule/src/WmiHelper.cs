using System;
using System.Management;

namespace DraroTec.ManagementEndpoint.Module.Helper
{
    public static class WmiHelper
    {
        public static DateTime ParseCIM_DATETIME(string CIM_DateTime)
        {
            if (CIM_DateTime != null && CIM_DateTime.IndexOf('.') == -1)
                throw new ArgumentException("Illegal use of method. CIM_DATETIME doesn't contain a dot." + CIM_DateTime);

            string dateTime = CIM_DateTime.Substring(0, 21);
            string timeZoneOffset = CIM_DateTime.Substring(21, 4);

            DateTime dt = DateTime.ParseExact(dateTime, "yyyyMMddHHmmss.ffffff", null);
            dt = DateTime.SpecifyKind(dt, DateTimeKind.Utc);

            return dt;
        }

        /// <summary>
        /// Conversion, including the time-zone offset in the string, is left to
        /// ManagementDateTimeConverter.
        /// </summary>
        public static DateTime ParseCIM_DateTime2(string input)
        {
            return ManagementDateTimeConverter.ToDateTime(input);
        }
    }
}
