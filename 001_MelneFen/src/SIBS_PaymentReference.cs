/*
 * Holds one payment reference as a data contract for serialization. Each public property is a
 * plain pass-through over its private field, with no checks, so null or empty values are stored
 * and returned exactly as set.
 */
using Microsoft.Win32;
using System.Data.SQLite;
using System.Net.Http;
using System.ServiceModel;

namespace MelneFen
{
    /// <summary>
    /// Under a data contract only members marked as data members are serialized, so a new field
    /// needs that attribute to be read or written.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute()]

    public class SIBS_PaymentReference
    {
        /// <summary>
        /// Unlike the other members, the amount is a nested SIBSAmount object rather than text.
        /// </summary>
        SIBSAmount amountField;

        string paymentEntityField;

        string entityField;

        string referenceField;

        string statusField;

        /// <summary>
        /// The expiry date stays a string: nothing here parses it or checks its format.
        /// </summary>
        string expireDateField;

        [System.Runtime.Serialization.DataMemberAttribute(Name = "amount")]
        public SIBSAmount amount
        {
            get
            {
                return this.amountField;
            }
            set
            {
                this.amountField = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "paymentEntity")]
        public string paymentEntity
        {
            get
            {
                return this.paymentEntityField;
            }
            set
            {
                this.paymentEntityField = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "entity")]
        public string entity
        {
            get
            {
                return this.entityField;
            }
            set
            {
                this.entityField = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "reference")]
        public string reference
        {
            get
            {
                return this.referenceField;
            }
            set
            {
                this.referenceField = value;
            }
        }

        /// <summary>
        /// Any status text is accepted, since no value list is enforced.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Name = "status")]
        public string status
        {
            get
            {
                return this.statusField;
            }
            set
            {
                this.statusField = value;
            }
        }

        /// <summary>
        /// The Name argument fixes the serialized key, so renaming the property would not change
        /// the key.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Name = "expireDate")]
        public string expireDate
        {
            get
            {
                return this.expireDateField;
            }
            set
            {
                this.expireDateField = value;
            }
        }
    }
}
