/*
 * Builds the server bindings through one CreateBinding helper. Every binding therefore has its
 * message, buffer, string and array limits raised to int.MaxValue, and the bindings differ only in
 * security mode. Callers share Instance.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using VALNEVIK.Huxley.Utilities.Context;

namespace VALNEVIK.Huxley.ServiceModel.Compression
{
    /// <summary>
    /// Builds the server bindings: plain HTTP in network mode, HTTPS in the cloud unless the
    /// testingHuxleyServerUriScheme setting asks for http.
    /// </summary>
    public class BindingHelper : IBindingHelper
    {
        public static readonly BindingHelper Instance = new BindingHelper();

        public bool UseBasicHttpBinding
        {
            get
            {
                bool value;
                // A missing or unparsable setting gives false, and bool.TryParse accepts "true" in
                // any case.
                return bool.TryParse(ConfigurationHelper.Instance.GetAppSetting("UseBasicHttpBinding", null), out value) && value;
            }
        }

        public Binding CreateHuxleyServerNetworkModeBinding()
        {
            return CreateBinding(BasicHttpSecurityMode.None);
        }

        public Binding CreateHuxleyServerBindingOAuth()
        {
            var scheme = ConfigurationHelper.Instance.GetAppSetting("testingHuxleyServerUriScheme", Uri.UriSchemeHttps);
            // The comparison is ordinal and case-sensitive: "https" or an absent setting gives
            // Transport, while "http" or "HTTPS" gives None.
            return CreateBinding(scheme == Uri.UriSchemeHttps ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None);
        }

        public Binding CreateHuxleyServerBindingWif(string valnevikIdentityProviderUrl, string companyFileIdentityProviderUrl)
        {
            return CreateBinding(BasicHttpSecurityMode.Transport);
        }

        private static Binding CreateBinding(BasicHttpSecurityMode securityMode)
        {
            // A buffered BasicHttpBinding requires MaxBufferSize to equal MaxReceivedMessageSize,
            // so both get the same value.
            var binding = new BasicHttpBinding(securityMode)
            {
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferSize = int.MaxValue
            };
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            return binding;
        }
    }
}
