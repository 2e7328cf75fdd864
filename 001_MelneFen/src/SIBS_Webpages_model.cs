/*
 * Defines data contracts for checkout results. SIBSCheckout_payment_result carries the amount,
 * merchant, signature, form context, expiry, tokens and payment methods.
 * SIBSCheckout_purchase_result carries only a transaction id, a payment status and the same
 * execution and return-status types. Each property maps to a lower-camel wire name through
 * DataMember. Members absent from the input stay null, so callers must null-check nested objects
 * before reading them.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MelneFen
{
    /// <summary>
    /// Merchant block nested inside SIBSCheckout_payment_result, pairing the terminal id with the
    /// merchant's own transaction reference.
    /// </summary>
    [DataContract]
    public class SIBSCheckout_payment_result_Merchant
    {

        private string _terminalId;
        private string _merchantTransactionId;

        [DataMember(Name = "terminalId")] public string terminalId { get { return _terminalId; } set { _terminalId = value; } }
        [DataMember(Name = "merchantTransactionId")] public string merchantTransactionId { get { return _merchantTransactionId; } set { _merchantTransactionId = value; } }
    }

    [DataContract]
    public class SIBSCheckout_payment_result
    {
        private SIBSCheckout_payment_result_Amount _amount;
        private SIBSCheckout_payment_result_Merchant _merchant;
        private string _transactionID;
        private string _transactionSignature;
        private string _formContext;
        private string _expiry;


        /// <summary>
        /// Elements are untyped objects, so token entries map to no contract type and must be
        /// inspected at runtime.
        /// </summary>
        private IList<object> _tokenList;
        private IList<string> _paymentMethodList;

        private SIBS_Execution _execution;
        private SIBS_ReturnStatus _returnStatus;



        [DataMember(Name = "amount")] public SIBSCheckout_payment_result_Amount amount { get { return _amount; } set { _amount = value; } }
        [DataMember(Name = "merchant")] public SIBSCheckout_payment_result_Merchant merchant { get { return _merchant; } set { _merchant = value; } }
        [DataMember(Name = "transactionID")] public string transactionID { get { return _transactionID; } set { _transactionID = value; } }
        [DataMember(Name = "transactionSignature")] public string transactionSignature { get { return _transactionSignature; } set { _transactionSignature = value; } }
        [DataMember(Name = "formContext")] public string formContext { get { return _formContext; } set { _formContext = value; } }
        /// <summary>
        /// Kept as the raw string; no date parsing or expiry check happens here.
        /// </summary>
        [DataMember(Name = "expiry")] public string expiry { get { return _expiry; } set { _expiry = value; } }
        [DataMember(Name = "tokenList")] public IList<object> tokenList { get { return _tokenList; } set { _tokenList = value; } }
        [DataMember(Name = "paymentMethodList")] public IList<string> paymentMethodList { get { return _paymentMethodList; } set { _paymentMethodList = value; } }
        [DataMember(Name = "execution")] public SIBS_Execution execution { get { return _execution; } set { _execution = value; } }
        [DataMember(Name = "returnStatus")] public SIBS_ReturnStatus returnStatus { get { return _returnStatus; } set { _returnStatus = value; } }

    }

    /// <summary>
    /// Smaller result shape whose paymentStatus is a plain string beside the structured
    /// returnStatus; this class does not relate the two.
    /// </summary>
    [DataContract]
    public class SIBSCheckout_purchase_result
    {
        private string _transactionID;

        private SIBS_Execution _execution;
        private string _paymentStatus;
        private SIBS_ReturnStatus _returnStatus;


        /// <summary>
        /// Uses the same wire name as transactionID in SIBSCheckout_payment_result, so results of
        /// both shapes can be matched on it.
        /// </summary>
        [DataMember(Name = "transactionID")] public string transactionID { get { return _transactionID; } set { _transactionID = value; } }
        [DataMember(Name = "execution")] public SIBS_Execution execution { get { return _execution; } set { _execution = value; } }
        [DataMember(Name = "paymentStatus")] public string paymentStatus { get { return _paymentStatus; } set { _paymentStatus = value; } }
        [DataMember(Name = "returnStatus")] public SIBS_ReturnStatus returnStatus { get { return _returnStatus; } set { _returnStatus = value; } }

    }



}
