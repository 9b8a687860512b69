using System;
using RoyalDocument;

namespace CytaTro.Server.DraroTec
{
    /// <summary>
    /// The MFA outcome that a response reports in its metadata table.
    /// </summary>
    public class MfaResult
    {
        public MfaProvider Provider { get; set; }

        public MfaReturnCode ReturnCode { get; set; }

        public string AdditionalInformation { get; set; }
    }

    public static class ServiceInvocation
    {
        /// <summary>
        /// Reads the return code from the metadata row named metadataKey, and the provider and the
        /// additional information from the MFA rows. A missing or unreadable row gives
        /// NotAvailable or empty text.
        /// </summary>
        public static MfaResult GetMfaResult(RUDataSet dataSet, string metadataKey)
        {
            return new MfaResult
            {
                Provider = ParseMetadata(dataSet, SharedUtils.METADATA_MFA_CONFIGURED_PROVIDER, MfaProvider.NotAvailable),
                ReturnCode = ParseMetadata(dataSet, metadataKey, MfaReturnCode.NotAvailable),
                AdditionalInformation = SharedUtils.GetMetaDataTableValue(dataSet, SharedUtils.METADATA_MFA_ADDITIONAL_INFORMATION) ?? ""
            };
        }

        private static T ParseMetadata<T>(RUDataSet dataSet, string key, T missing) where T : struct, Enum
        {
            return Enum.TryParse(SharedUtils.GetMetaDataTableValue(dataSet, key), out T value) ? value : missing;
        }
    }
}
