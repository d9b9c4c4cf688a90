/*
 * Implements IHuxleyConfigurationSettings with one stored value, SqlExpressAllowed, fixed at
 * construction because the property has no setter.
 */
using VALNEVIK.Huxley.API.Core;
using VALNEVIK.Huxley.Utilities.ARLive.WebServices;

namespace VALNEVIK.Huxley.Context
{
    /// <summary>
    /// The settings an application is created with; of these this server reads only whether
    /// SQL Express company files are allowed.
    /// </summary>
    public class HuxleyConfigurationSettings : IHuxleyConfigurationSettings
    {
        /// <summary>
        /// The first sixteen parameters have no default and must always be supplied; every later
        /// one is optional, defaulting to null, false or 0. Because isSqlExpressAllowed sits near
        /// the end of the optional list, a caller that sets only it passes a named argument, for
        /// example isSqlExpressAllowed: true. Passing it by position would need every optional
        /// parameter before it. Inserting a new parameter anywhere but the end shifts those
        /// positions for positional callers.
        /// </summary>
        public HuxleyConfigurationSettings(
            string activationServiceUrl,
            int loginSessionExpiryInterval,
            string bankFeedsUrl,
            string bankFeedsUrlSourceParameter,
            bool runNewStack,
            string liveSuperApiUrl,
            string popeyeApiUrl,
            string popeyeApiDeveloperKey,
            bool popeyeInvoiceNotifications,
            TrinityConfigurationSettings trinityConfigurationSettings,
            AlexandriaConfigurationSettings alexandriaConfigurationSettings,
            string onlineEmailQueueName,
            string onlineEmailQueueCredentails,
            string emailLimitationConfigurationSettings,
            string coreServicesApiUrl,
            string coreServicesApiCertificateThumbprint,
            long? attachmentFileSizeLimitInBytes = null,
            string merchantConfigApiUrl = null,
            int merchantConfigMaxRetryTimes = 0,
            int merchantConfigRetryInterval = 0,
            IdamConfigurationSettings idamSettings = null,
            string merchantConfigResourceId = null,
            string attachmentResourceId = null,
            int maxBankTransactionsForAutomatch = 0,
            string payEventApiUrl = null,
            int httpRequestTimeoutInSeconds = 0,
            string stpReadinessCheckUrl = null,
            string payrollLegalEntityFilterUrl = null,
            string invoiceFinanceApi = null,
            string invoiceFinanceResourceId = null,
            string prematchQueueConnectionString = null,
            string prematchQueueName = null,
            IWebServiceClientSettings webServiceClientSettings = null,
            string taxTableContainerUrl = null,
            string stpPayEventStatusUrl = null,
            string purplePayApi = null,
            string purplePayResourceId = null,
            string taxTableServiceUrl = null,
            string flareOnboardingServiceUrl = null,
            string flareOnboardingServiceResourceId = null,
            string stpDataValidationUrl = null,
            bool enableRetryTableCreateWhileDownloadingTables = false,
            string huxleyServerValnevikIdClientId = null,
            string huxleyServerValnevikIdClientSecret = null,
            string purplePayValnevikIdResourceId = null,
            string valnevikIdDomain = null,
            bool validateInvoiceLayoutProvided = false,
            string auditNotificationServiceBusQueueConnectionString = null,
            string auditNotificationServiceBusQueueName = null,
            bool? isAccountantLinkContactEmailEnabled = null,
            string payCompConfigUrl = null,
            bool? isPayCompEnabled = null,
            bool? isEmployeeCountQueryBasedOnTotalsEnabled = null,
            bool isMatchTransactionByInvoiceNumberAndCustomerNameRuleEnabled = false,
            bool isMatchTransactionByBillNumberAndSupplierNameRuleEnabled = false,
            bool isMatchTransactionByRefundRuleEnabled = false,
            bool isMatchTransactionByAvailableInformationRuleEnabled = false,
            bool isMatchTransactionForInvoiceOrBillBySameAmountRuleEnabled = false,
            bool isRecordSuggestionDismissalFilterEnabled = false,
            string valnevikReportUrl = null,
            bool isSqlExpressAllowed = false,
            bool isCommunityEditionAllowed = false,
            string paymentInformationIdentificationRules = null,
            string paymentInformationIgnoreRules = null,
            string additionalSetting = null,
            string appConnectionsUrl = null)
        {
            // Sixteen required arguments alone leave SqlExpressAllowed false; adding
            // isSqlExpressAllowed: true makes it true, and no other argument changes it.
            SqlExpressAllowed = isSqlExpressAllowed;
        }

        /// <summary>
        /// Get-only, so the constructor argument is the only way to set it and it cannot change for
        /// the life of the instance.
        /// </summary>
        public bool SqlExpressAllowed { get; }
    }
}
