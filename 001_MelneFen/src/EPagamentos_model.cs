using System.Runtime.Serialization;

namespace MelneFen
{
    /// <summary>
    /// The token of a status reply; nothing reads its contents.
    /// </summary>
    [DataContract()]
    public class SIBSToken
    {
    }

    /// <summary>
    /// Body of a refund or a cancellation. It goes through JavaScriptSerializer, which uses the
    /// member names as the JSON names.
    /// </summary>
    [DataContract()]
    public class SIBSCancelPayment
    {
        [DataMember(Name = "merchant")]
        public SIBSMerchant merchant { get; set; }

        [DataMember(Name = "transaction")]
        public SIBSTransaction_Cancel transaction { get; set; }
    }

    [DataContract()]
    public class SIBSTransaction_Cancel
    {
        [DataMember(Name = "amount")]
        public SIBSAmount amount { get; set; }

        [DataMember(Name = "description")]
        public string description { get; set; }

        [DataMember(Name = "originalTransaction")]
        public SIBSOriginalTransaction originalTransaction { get; set; }

        [DataMember(Name = "transactionTimestamp")]
        public string transactionTimestamp { get; set; }
    }

    /// <summary>
    /// The transaction being refunded or cancelled: its gateway id and its timestamp as stored.
    /// </summary>
    [DataContract()]
    public class SIBSOriginalTransaction
    {
        [DataMember(Name = "id")]
        public string id { get; set; }

        [DataMember(Name = "datetime")]
        public string datetime { get; set; }
    }

    /// <summary>
    /// Body of an IfthenPay refund; amount is text with a dot and two decimals ("2.00").
    /// </summary>
    [DataContract()]
    public class IFTP_Transaction_Refund
    {
        [DataMember(Name = "backofficekey")]
        public string backofficekey { get; set; }

        [DataMember(Name = "requestId")]
        public string requestId { get; set; }

        [DataMember(Name = "amount")]
        public string amount { get; set; }
    }

    /// <summary>
    /// Reply to an IfthenPay refund: Code 1 is success, 0 an error and -1 not enough funds.
    /// </summary>
    [DataContract()]
    public class IFTP_Transaction_Refund_Result
    {
        [DataMember(Name = "Code")]
        public int Code { get; set; }

        [DataMember(Name = "Message")]
        public string Message { get; set; }
    }
}
