/*
 * Enums for payment records: the provider, the kind of record, the step a payment has reached, and
 * why a refund happened.
 */
namespace BrisaTec.Ccg
{
    public enum PaymentProvider
    {
        None = 0,
        Test = 1,
        Xsolla = 2,
        Steam = 3,
        Google = 4,
        Apple = 5,
        UnityIapFake = 6,
    }

    public enum PaymentRecordType
    {
        /// <summary>
        /// Record types and payment steps start at 1, so a zero value matches no member.
        /// </summary>
        Purchase = 1,
        Refund = 2,
        RedeemCode = 3,
        CsrGrant = 4,
    }

    public enum PaymentStep
    {
        Initiated = 1,
        UserCancel = 2,
        ClientError = 3,
        ClientSuccess = 4,
        Paid = 5,
        Refunded = 6,
        ServerError = 7,
    }

    public enum RefundReason
    {
        None = 0,
        PublisherRefund = 1,
        Chargeback = 2,
        IntegrationError = 3,
        Fraud = 4,
        TestPayment = 5,
        ExpiredInvoice = 6,
        PaymentSystemRefused = 7,
        PaymentSystemCanceled = 8,
        UserInitiatedRefund = 9,
        GameInitiatedRefund = 10,
        AccountReportedFraud = 11,
        FriendlyFraud = 12,
        /// <summary>
        /// Numbered apart from the other reasons, which run 0 to 12.
        /// </summary>
        PaymentSystemRefund = 100,
    }
}
