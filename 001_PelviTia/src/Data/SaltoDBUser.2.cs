/*
 * Holds one user record in a shape that both XmlSerializer (root element SaltoDBUser) and the
 * database mapping can use. Identity rests on ExtUserID alone: Equals and GetHashCode both use it,
 * so users with the same id match in sets and dictionaries whatever their other fields hold. The
 * cardholder component deserializes these records from the options XML and reads their names,
 * phone number, key status and photo.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Xml.Serialization;
using VideoOS.Platform;


namespace PelviTia.Data
{
    /// <summary>
    /// Represents one SALTO DB User
    /// </summary>
    [System.Serializable]
    [XmlRoot("SaltoDBUser")]

    public class SaltoDbUser
    {
        /// <summary>
        /// Title and a space come first only when Title is non-empty. Title "Dr", FirstName "Ann"
        /// and LastName "Lee" give "Dr Ann Lee"; with no Title the result is "Ann Lee".
        /// </summary>
        public override string ToString()
        {
            return (Title!=null&&Title.Length>0?Title+" ":"")+FirstName+" "+LastName;
        }

        /// <summary>
        /// A null ExtUserID hashes to 0, which stays consistent with Equals because such users
        /// never compare equal.
        /// </summary>
        public override int GetHashCode()
        {
            return ExtUserID?.GetHashCode() ?? 0;
        }

        /// <summary>
        /// Returns true only when both ids are non-null and equal as strings, compared ordinally
        /// and case-sensitively; a user with a null ExtUserID is unequal to every other object.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is SaltoDbUser si))
                return false;

            if (ExtUserID != null && si.ExtUserID != null)
                if (ExtUserID == si.ExtUserID)
                    return true;

            return false;
        }

        [Key, XmlElement("ExtUserID")]
        public string ExtUserID { get; set; }

        [Column, XmlElement("FirstName")]
        public string FirstName { get; set; }
        [Column, XmlElement("LastName")]
        public string LastName { get; set; }
        [Column, XmlElement("Title")]
        public string Title { get; set; }

        [Column, XmlElement("Office")]
        public bool? Office { get; set; }
        [Column, XmlElement("AuditOpenings")]
        public bool? AuditOpenings { get; set; }
        [Column, XmlElement("UseADA")]
        public bool? UseADA { get; set; }
        [Column, XmlElement("UseAntipassback")]
        public bool? UseAntipassback { get; set; }
        [Column, XmlElement("LockdownEnabled")]
        public bool? LockdownEnabled { get; set; }
        [Column, XmlElement("OverrideLockdown")]
        public bool? OverrideLockdown { get; set; }
        [Column, XmlElement("OverridePrivacy")]
        public bool? OverridePrivacy { get; set; }
        [Column, XmlElement("UseLockCalendar")]
        public bool? UseLockCalendar { get; set; }
        [Column, XmlElement("CalendarId")]
        public int? CalendarId { get; set; }
        /// <summary>
        /// Without an XmlElement attribute, XmlSerializer still maps this public property, using
        /// the property name as the element name.
        /// </summary>
        [Column]
        public string GPF1 { get; set; }
        [Column]
        public string GPF2 { get; set; }
        [Column, XmlElement("GPF3")]
        public string GPF3 { get; set; }
        [Column, XmlElement("GPF4")]
        public string GPF4 { get; set; }
        [Column, XmlElement("GPF5")]
        public string GPF5 { get; set; }
        /// <summary>
        /// The element name contains a dot, which a C# name cannot, so the attribute maps it to
        /// this property.
        /// </summary>
        [Column, XmlElement("AutoKeyEdit.ROMCode")]
        public string AutoKeyEditROMCode { get; set; }
        [Column, XmlElement("CurrentROMCode")]
        public string CurrentROMCode { get; set; }
        [Column, XmlElement("UserActivationDate")]
        public DateTime? UserActivationDate { get; set; }
        [Column, XmlElement("UserExpiration.Enabled")]
        public bool? UserExpirationEnabled { get; set; }
        [Column, XmlElement("UserExpiration")]
        public DateTime? UserExpiration { get; set; }
        [Column, XmlElement("KeyExpirationDifferentFromUserExpiration")]
        public bool? KeyExpirationDifferentFromUserExpiration { get; set; }
        [Column, XmlElement("KeyRevalidation.UnitOfUpdatePeriod")]
        public int? KeyRevalidationUnitOfUpdatePeriod { get; set; }
        [Column, XmlElement("CurrentKeyExists")]
        public bool? CurrentKeyExists { get; set; }
        /// <summary>
        /// The cardholder list shows "ACCESS DENIED" when this is 0.
        /// </summary>
        [Column, XmlElement("CurrentKeyStatus")]
        public int? CurrentKeyStatus { get; set; }
        [Column, XmlElement("PINEnabled")]
        public bool? PINEnabled { get; set; }
        [Column, XmlElement("PINCode")]
        public string PINCode { get; set; }
        [Column, XmlElement("WiegandCode")]
        public string WiegandCode { get; set; }
        [Column, XmlElement("IsBanned")]
        public bool? IsBanned { get; set; }
        [Column, XmlElement("KeyIsCancellableThroughBlacklist")]
        public bool? KeyIsCancellableThroughBlacklist { get; set; }
        [Column, XmlElement("LocationFunctionTimezoneTableID")]
        public int? LocationFunctionTimezoneTableID { get; set; }
        [Column, XmlElement("MobileAppType")]
        public int? MobileAppType { get; set; }
        [Column, XmlElement("PhoneNumber")]
        public string PhoneNumber { get; set; }
        [Column, XmlElement("ExtLimitedEntryGroupID")]
        public string ExtLimitedEntryGroupID { get; set; }
        /// <summary>
        /// XmlSerializer writes a byte array as base64 text in an element named Photo; the
        /// cardholder component decodes these bytes as an image.
        /// </summary>
        [Column]
        public byte[] Photo { get; set; }

    }
}
