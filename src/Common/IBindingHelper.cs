/*
 * Contract for building the WCF bindings the server uses in network mode, with OAuth, and with WIF
 * federation across two identity providers.
 */
using System.ServiceModel.Channels;

namespace VALNEVIK.Huxley.ServiceModel.Compression
{
    public interface IBindingHelper
    {
        bool UseBasicHttpBinding { get; }

        Binding CreateHuxleyServerNetworkModeBinding();

        Binding CreateHuxleyServerBindingOAuth();

        Binding CreateHuxleyServerBindingWif(string valnevikIdentityProviderUrl, string companyFileIdentityProviderUrl);
    }
}
