/*
 * Properties without an initializer start at null, false or 0 and keep that value when their key
 * is absent; the initializers below give the values used instead. Because loading matches each key
 * to the property name, renaming a property changes the key it is read from. A get-only property
 * would never be loaded. A new property needs a type whose TypeConverter converts from a string,
 * as string, int, long and bool do.
 */
namespace VALNEVIK.Huxley.Cloud.Configuration
{
    /// <summary>
    /// Settings of the Huxley services, filled by CloudConfiguration from the appSettings keys
    /// named as the properties.
    /// </summary>
    public class HuxleyServicesConfiguration : IHuxleyServicesConfiguration
    {
        public string ActivationServiceUrl { get; set; }
        public string AlexandriaApiUrl { get; set; }
        /// <summary>
        /// The key's text is converted: "2000" replaces the 5000 default, while a non-numeric value
        /// makes loading fail.
        /// </summary>
        public int AnalyticsLoggerBatchPeriodMilliseconds { get; set; } = 5000;
        public bool AnalyticsLoggerEnabled { get; set; }
        public int AnalyticsLoggerMessageQueueBatchsize { get; set; } = 100;
        /// <summary>
        /// A long, unlike its int neighbours, and it starts at -1 rather than 0 until a key
        /// replaces it.
        /// </summary>
        public long AnalyticsOAuthCheckAccessElapsedTimeThresholdMs { get; set; } = -1;
        public string AnalyticsRedisConnectionString { get; set; }
        /// <summary>
        /// The only string here with a default; the other strings stay null until a key sets them.
        /// </summary>
        public string AnalyticsRedisListId { get; set; } = "analytics";
        public string AppConnectionsUrl { get; set; }
        public string AttachmentResourceId { get; set; }
        public string AuditNotificationServiceBusQueueConnectionString { get; set; }
        public string AuditNotificationServiceBusQueueName { get; set; }
        public string AuthorizationServerHost { get; set; }
        public string BankFeedsAutoMatchQueueConnectionString { get; set; }
        public string BankFeedsAutoMatchQueueName { get; set; }
        public string BankFeedsUrl { get; set; }
        public string BankFeedsUrlSourceParameter { get; set; }
        public string CompanyFileIdentityProviderUrl { get; set; }
        public int CompanyFileTokenCacheEntryDeleteDelayMilliseconds { get; set; }
        public string CoreServicesApiCertificateThumbprint { get; set; }
        public string CoreServicesApiUrl { get; set; }
        /// <summary>
        /// This count and the interval below start at 3 and 1000 when no key is given.
        /// </summary>
        public int DatabaseOpenRetryCount { get; set; } = 3;
        public int DatabaseOpenRetryIntervalMilliseconds { get; set; } = 1000;
        public string EmailLimitationConfigurationSettings { get; set; }
        public string FlareOnboardingServiceResourceId { get; set; }
        public string FlareOnboardingServiceUrl { get; set; }
        /// <summary>
        /// With no key this stays 0, and nothing in this class substitutes another value.
        /// </summary>
        public int HttpRequestTimeoutSeconds { get; set; }
        public string HuxleyClientId { get; set; }
        public string HuxleyClientSecret { get; set; }
        public string HuxleyServerIdamId { get; set; }
        public string HuxleyServerIdamSecret { get; set; }
        public string HuxleyServerValnevikIdClientId { get; set; }
        public string HuxleyServerValnevikIdClientSecret { get; set; }
        public string InvoiceFinanceApi { get; set; }
        public string InvoiceFinanceResourceId { get; set; }
        public bool IsMatchTransactionByAvailableInformationRuleEnabled { get; set; }
        public bool IsMatchTransactionByBillNumberAndSupplierNameRuleEnabled { get; set; }
        public bool IsMatchTransactionByInvoiceNumberAndCustomerNameRuleEnabled { get; set; }
        public bool IsMatchTransactionByRefundRuleEnabled { get; set; }
        public bool IsMatchTransactionForInvoiceOrBillBySameAmountRuleEnabled { get; set; }
        public bool IsRecordSuggestionDismissalFilterEnabled { get; set; }
        public string LiveSuperApiUrl { get; set; }
        public int LoginSessionExpiryInterval { get; set; }
        public string MerchantConfigServiceApiUrl { get; set; }
        public string MerchantConfigServiceResourceId { get; set; }
        public int MerchantConfigServiceRetryInterval { get; set; }
        public int MerchantConfigServiceRetryTimes { get; set; }
        /// <summary>
        /// The key is looked up with exactly this spelling, so a key spelled any other way is not
        /// found and the property stays null.
        /// </summary>
        public string OnlineEmailQueueCredentails { get; set; }
        public string OnlineEmailQueueName { get; set; }
        public string PayEventUrl { get; set; }
        public string PaymentInformationIdentificationRules { get; set; }
        public string PaymentInformationIgnoreRules { get; set; }
        public string PopeyeApiDeveloperKey { get; set; }
        public string PopeyeApiUrl { get; set; }
        /// <summary>
        /// Boolean keys go through the boolean converter, so "true" or "False" parse, while "1" or
        /// "yes" make loading fail.
        /// </summary>
        public bool PopeyeInvoiceNotifications { get; set; }
        public string PurplePayApi { get; set; }
        public string PurplePayResourceId { get; set; }
        public string PurplePayValnevikIdResourceId { get; set; }
        public bool RunNewStack { get; set; }
        public string ServiceCertificateSubjectName { get; set; }
        public int ServicePointConnectionLimit { get; set; }
        public string SplitIoApiKey { get; set; }
        public string StpDataValidationUrl { get; set; }
        public string StpPayEventStatusUrl { get; set; }
        public string StpReadinessCheckUrl { get; set; }
        public string TaxTableContainerUrl { get; set; }
        public string TaxTableServiceUrl { get; set; }
        public string TrinityApiDeveloperKey { get; set; }
        public string TrinityApiUrl { get; set; }
        public int TrinityRequestTimeout { get; set; }
        public bool ValidateInvoiceLayoutProvided { get; set; }
        public string ValnevikIdDomain { get; set; }
        /// <summary>
        /// Property order has no effect on loading, since each property is looked up by its own
        /// key.
        /// </summary>
        public string ValnevikReportUrl { get; set; }
    }
}
