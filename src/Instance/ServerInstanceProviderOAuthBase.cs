/*
 * Base class for instance providers that need shared settings and request header helpers. The
 * constructor resolves IHuxleyServicesConfiguration from IoC once and turns it into a
 * HuxleyConfigurationSettings kept in ConfigSettings. Compared with ServerInstanceProvider, it
 * passes IDAM, InvoiceFinance, PurplePay, FlareOnboarding and StpDataValidation settings and fixes
 * SQL Express to disallowed. Two static helpers read typed values from the HTTP headers and SOAP
 * headers of a message.
 */
using VALNEVIK.Huxley.API.Core;
using VALNEVIK.Huxley.Cloud.Configuration;
using VALNEVIK.Huxley.Context;
using VALNEVIK.Huxley.Utilities;
using System;
using System.ServiceModel.Channels;

namespace VALNEVIK.Huxley.ServiceModel.Server.Instance
{
    public abstract class ServerInstanceProviderOAuthBase
    {
        /// <summary>
        /// Set once in the constructor. The private setter stops derived classes from replacing it.
        /// </summary>
        protected IHuxleyConfigurationSettings ConfigSettings { get; private set; }

        /// <summary>
        /// This property resolves from IoC on every access and does not cache.
        /// </summary>
        protected IHuxleyServicesConfiguration HuxleyServicesConfig => IoC.Resolve<IHuxleyServicesConfiguration>();

        protected ServerInstanceProviderOAuthBase()
        {
            // Resolved once into a local so every argument below comes from the same configuration
            // object.
            var config = HuxleyServicesConfig;

            // isSqlExpressAllowed, isAccountantLinkContactEmailEnabled, isPayCompEnabled and
            // isEmployeeCountQueryBasedOnTotalsEnabled are fixed to false whatever the
            // configuration holds. payCompConfigUrl, payrollLegalEntityFilterUrl,
            // webServiceClientSettings and attachmentFileSizeLimitInBytes are fixed to null, and
            // maxBankTransactionsForAutomatch is fixed to 0.
            ConfigSettings = new HuxleyConfigurationSettings(
                config.ActivationServiceUrl,
                config.LoginSessionExpiryInterval,
                config.BankFeedsUrl,
                config.BankFeedsUrlSourceParameter,
                config.RunNewStack,
                config.LiveSuperApiUrl,
                config.PopeyeApiUrl,
                config.PopeyeApiDeveloperKey,
                config.PopeyeInvoiceNotifications,
                new TrinityConfigurationSettings(
                    config.TrinityApiUrl,
                    config.TrinityApiDeveloperKey,
                    config.TrinityRequestTimeout),
                new AlexandriaConfigurationSettings(
                    config.AlexandriaApiUrl),
                config.OnlineEmailQueueName,
                config.OnlineEmailQueueCredentails,
                config.EmailLimitationConfigurationSettings,
                config.CoreServicesApiUrl,
                config.CoreServicesApiCertificateThumbprint,
                attachmentFileSizeLimitInBytes: null,
                merchantConfigApiUrl: config.MerchantConfigServiceApiUrl,
                merchantConfigMaxRetryTimes: config.MerchantConfigServiceRetryTimes,
                merchantConfigRetryInterval: config.MerchantConfigServiceRetryInterval,
                idamSettings: new IdamConfigurationSettings(
                    config.HuxleyClientId,
                    config.HuxleyClientSecret,
                    config.AuthorizationServerHost,
                    config.HuxleyServerIdamId,
                    config.HuxleyServerIdamSecret),
                merchantConfigResourceId: config.MerchantConfigServiceResourceId,
                attachmentResourceId: config.AttachmentResourceId,
                maxBankTransactionsForAutomatch: 0,
                payEventApiUrl: config.PayEventUrl,
                httpRequestTimeoutInSeconds: config.HttpRequestTimeoutSeconds,
                stpReadinessCheckUrl: config.StpReadinessCheckUrl,
                payrollLegalEntityFilterUrl: null,
                prematchQueueConnectionString: config.BankFeedsAutoMatchQueueConnectionString,
                prematchQueueName: config.BankFeedsAutoMatchQueueName,
                webServiceClientSettings: null,
                taxTableContainerUrl: config.TaxTableContainerUrl,
                stpPayEventStatusUrl: config.StpPayEventStatusUrl,
                invoiceFinanceApi: config.InvoiceFinanceApi,
                invoiceFinanceResourceId: config.InvoiceFinanceResourceId,
                taxTableServiceUrl: config.TaxTableServiceUrl,
                flareOnboardingServiceUrl: config.FlareOnboardingServiceUrl,
                flareOnboardingServiceResourceId: config.FlareOnboardingServiceResourceId,
                stpDataValidationUrl: config.StpDataValidationUrl,
                isSqlExpressAllowed: false,
                purplePayApi: config.PurplePayApi,
                purplePayResourceId: config.PurplePayResourceId,
                isAccountantLinkContactEmailEnabled: false,
                validateInvoiceLayoutProvided: config.ValidateInvoiceLayoutProvided,
                huxleyServerValnevikIdClientId: config.HuxleyServerValnevikIdClientId,
                huxleyServerValnevikIdClientSecret: config.HuxleyServerValnevikIdClientSecret,
                purplePayValnevikIdResourceId: config.PurplePayValnevikIdResourceId,
                valnevikIdDomain: config.ValnevikIdDomain,
                valnevikReportUrl: config.ValnevikReportUrl,
                auditNotificationServiceBusQueueConnectionString: config.AuditNotificationServiceBusQueueConnectionString,
                auditNotificationServiceBusQueueName: config.AuditNotificationServiceBusQueueName,
                isMatchTransactionByInvoiceNumberAndCustomerNameRuleEnabled: config.IsMatchTransactionByInvoiceNumberAndCustomerNameRuleEnabled,
                isMatchTransactionByBillNumberAndSupplierNameRuleEnabled: config.IsMatchTransactionByBillNumberAndSupplierNameRuleEnabled,
                isMatchTransactionByRefundRuleEnabled: config.IsMatchTransactionByRefundRuleEnabled,
                isMatchTransactionByAvailableInformationRuleEnabled: config.IsMatchTransactionByAvailableInformationRuleEnabled,
                isMatchTransactionForInvoiceOrBillBySameAmountRuleEnabled: config.IsMatchTransactionForInvoiceOrBillBySameAmountRuleEnabled,
                isRecordSuggestionDismissalFilterEnabled: config.IsRecordSuggestionDismissalFilterEnabled,
                payCompConfigUrl: null,
                isPayCompEnabled: false,
                isEmployeeCountQueryBasedOnTotalsEnabled: false,
                paymentInformationIdentificationRules: config.PaymentInformationIdentificationRules,
                paymentInformationIgnoreRules: config.PaymentInformationIgnoreRules,
                appConnectionsUrl: config.AppConnectionsUrl
                );
        }

        /// <summary>
        /// Reads a header through TryGetHttpHeader and parses it into TEnum ignoring case, so
        /// "debug" matches a member named Debug. Enum.TryParse also accepts numeric text, so "7"
        /// yields (TEnum)7 even when no member has that value.
        /// </summary>
        protected static TEnum GetEnumFromHttpHeader<TEnum>(Message message, string headerName)
            where TEnum : struct
        {
            string enumStringValue = null;

            // A null message short-circuits straight to the throw below.
            if (message != null && message.TryGetHttpHeader(headerName, out enumStringValue))
            {
                if (Enum.TryParse(enumStringValue, true, out TEnum enumCheck))
                {
                    return enumCheck;
                }
            }

            // When the header is missing, enumStringValue stays null and interpolates as empty
            // text, so the message shows ''.
            throw new FormatException($"The value of the {headerName} Http Header, '{enumStringValue}', is not found or not a valid {typeof(TEnum)}.");
        }

        /// <summary>
        /// Same SOAP header lookup as ServerInstanceProvider.GetHeaderValue. It returns null when
        /// the header is absent, and the message must not be null.
        /// </summary>
        protected static string GetHeaderValue(Message message, string headerName)
        {
            // The namespace must match the one the client uses, or FindHeader returns a negative
            // index and the value reads as null.
            int idx = message.Headers.FindHeader(headerName, "http://schemas.valnevik.com/huxley/servicemessageheaders/2010/06/");

            return idx < 0 ? null : message.Headers.GetHeader<string>(idx);
        }
    }
}
