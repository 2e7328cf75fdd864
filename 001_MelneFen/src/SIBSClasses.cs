/*
 * Defines the serializable data-contract shapes for checkout requests and payment-status replies;
 * none of these types has behaviour, so all logic lives in the code that fills and reads them. A
 * checkout pairs a SIBSMerchant with one of two transaction types, and the SIBSTransaction_MBREF
 * type adds a SIBSPaymentReference carrying a date window and min and max amounts.
 * SIBSPaymentStatus reuses SIBSMerchant and SIBSAmount and adds execution times and a return
 * status. Each DataMember names its wire key explicitly, so renaming a C# property does not change
 * the serialized key.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MelneFen
{
    /// <summary>
    /// Every member is optional, so a reply missing any key still deserializes; absent reference
    /// members stay null and must be null-checked before they are dereferenced.
    /// </summary>
    [DataContract()]
    public class SIBSPaymentStatus
    {
        [DataMember(Name = "merchant", IsRequired = false)]
        public SIBSMerchant merchant { get; set; }

        [DataMember(Name = "transactionID", IsRequired = false)]
        public string transactionID { get; set; }

        [DataMember(Name = "amount", IsRequired = false)]
        public SIBSAmount amount { get; set; }

        [DataMember(Name = "paymentType", IsRequired = false)]
        public string paymentType { get; set; }

        [DataMember(Name = "paymentStatus", IsRequired = false)]
        public string paymentStatus { get; set; }

        [DataMember(Name = "token", IsRequired = false)]
        public SIBSToken token { get; set; }

        /// <summary>
        /// Here paymentMethod is a single string, while both transaction types send it as a list of
        /// strings, so it cannot be copied across directly.
        /// </summary>
        [DataMember(Name = "paymentMethod", IsRequired = false)]
        public string paymentMethod { get; set; }

        [DataMember(Name = "execution", IsRequired = false)]
        public SIBS_Execution execution { get; set; }

        [DataMember(Name = "returnStatus", IsRequired = false)]
        public SIBS_ReturnStatus returnStatus { get; set; }
    }

    [DataContract()]
    public class SIBSCheckout_payment_mbway
    {
        [DataMember(Name = "customerPhone")]
        public string customerPhone { get; set; }
    }

    /// <summary>
    /// statusCode is a string, so comparisons against expected codes must be string comparisons.
    /// </summary>
    [DataContract()]
    public class SIBS_ReturnStatus
    {
        [DataMember(Name = "statusCode")]
        public string statusCode { get; set; }

        [DataMember(Name = "statusMsg")]
        public string statusMsg { get; set; }

        [DataMember(Name = "statusDescription", IsRequired = false)]
        public string statusDescription { get; set; }
    }

    /// <summary>
    /// [DataContractAttribute] is the same attribute as [DataContract()]; both spellings in this
    /// file behave identically.
    /// </summary>
    [DataContractAttribute]
    public class SIBS_Execution
    {
        /// <summary>
        /// The times are kept as raw strings and nothing here parses them, so any format passes
        /// through unchecked.
        /// </summary>
        [DataMember(Name = "startTime")]
        public string startTime { get; set; }

        [DataMember(Name = "endTime")]
        public string endTime { get; set; }
    }

    [DataContractAttribute]
    public class SIBSMerchant
    {
        /// <summary>
        /// With no IsRequired flag the member is optional, so a missing terminalId reads as 0
        /// rather than failing.
        /// </summary>
        [DataMember(Name = "terminalId")]
        public int terminalId { get; set; }

        [DataMember(Name = "channel")]
        public string channel { get; set; }

        [DataMember(Name = "merchantTransactionId")]
        public string merchantTransactionId { get; set; }
    }

    [DataContract()]
    public class SIBSAmount
    {
        /// <summary>
        /// A missing value reads as 0, which cannot be told apart from an explicit zero amount.
        /// </summary>
        [DataMember(Name = "value")]
        public double value { get; set; }

        [DataMember(Name = "currency")]
        public string currency { get; set; }
    }

    /// <summary>
    /// SIBSMaxAmount repeats SIBSAmount's value and currency shape but is a separate type, so an
    /// SIBSAmount cannot be assigned to maxAmount without copying its fields.
    /// </summary>
    [DataContractAttribute]
    public class SIBSMaxAmount
    {
        [DataMember(Name = "value")]
        public double value { get; set; }

        [DataMember(Name = "currency")]
        public string currency { get; set; }
    }

    [DataContractAttribute]
    public class SIBSMinAmount
    {
        [DataMember(Name = "value")]
        public double value { get; set; }

        [DataMember(Name = "currency")]
        public string currency { get; set; }
    }

    [DataContractAttribute]
    public class SIBSPaymentReference
    {
        [DataMember(Name = "initialDatetime")]
        public string initialDatetime { get; set; }

        [DataMember(Name = "finalDatetime")]
        public string finalDatetime { get; set; }

        [DataMember(Name = "maxAmount")]
        public SIBSMaxAmount maxAmount { get; set; }

        [DataMember(Name = "minAmount")]
        public SIBSMinAmount minAmount { get; set; }

        [DataMember(Name = "entity")]
        public string entity { get; set; }
    }

    [DataContractAttribute]
    public class SIBSTransaction_MBWAY
    {
        [DataMember(Name = "transactionTimestamp")]
        public string transactionTimestamp { get; set; }

        [DataMember(Name = "description")]
        public string description { get; set; }

        /// <summary>
        /// If moto is omitted, it reads as false.
        /// </summary>
        [DataMember(Name = "moto")]
        public bool moto { get; set; }

        [DataMember(Name = "paymentType")]
        public string paymentType { get; set; }

        [DataMember(Name = "amount")]
        public SIBSAmount amount { get; set; }

        /// <summary>
        /// When the key is absent, this list stays null rather than empty, so check it for null
        /// before reading Count.
        /// </summary>
        [DataMember(Name = "paymentMethod")]
        public IList<string> paymentMethod { get; set; }
    }

    [DataContractAttribute]
    public class SIBSTransaction_MBREF
    {
        [DataMember(Name = "transactionTimestamp")]
        public string transactionTimestamp { get; set; }

        [DataMember(Name = "description")]
        public string description { get; set; }

        [DataMember(Name = "moto")]
        public bool moto { get; set; }

        [DataMember(Name = "paymentType")]
        public string paymentType { get; set; }

        [DataMember(Name = "amount")]
        public SIBSAmount amount { get; set; }

        [DataMember(Name = "paymentMethod")]
        public IList<string> paymentMethod { get; set; }

        /// <summary>
        /// paymentReference is the only member that sets this transaction apart from
        /// SIBSTransaction_MBWAY.
        /// </summary>
        [DataMember(Name = "paymentReference")]
        public SIBSPaymentReference paymentReference { get; set; }
    }

    /// <summary>
    /// Both checkout types use the same two keys, and the transaction's type decides which payload
    /// gets serialized.
    /// </summary>
    [DataContractAttribute]
    public class SIBSCheckout_MBREF
    {
        [DataMember(Name = "merchant")]
        public SIBSMerchant merchant { get; set; }

        [DataMember(Name = "transaction")]
        public SIBSTransaction_MBREF transaction { get; set; }
    }

    [DataContractAttribute]
    public class SIBSCheckout_MBWAY
    {
        [DataMember(Name = "merchant")]
        public SIBSMerchant merchant { get; set; }

        [DataMember(Name = "transaction")]
        public SIBSTransaction_MBWAY transaction { get; set; }
    }

    /// <summary>
    /// This is another copy of the value and currency shape, kept as a distinct type.
    /// </summary>
    [DataContractAttribute]
    public class SIBSCheckout_payment_result_Amount
    {
        [DataMember(Name = "value")]
        public double value { get; set; }

        [DataMember(Name = "currency")]
        public string currency { get; set; }
    }
}
