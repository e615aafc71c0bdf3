/*
 * Holds one Windows Update history record as a serializable entity, with Thumbprint as its LiteDB
 * document id. Equals and GetHashCode both cover the same thirteen properties. Two records loaded
 * separately therefore compare and hash alike whenever every field matches.
 */
using System;
using Miletia.Common.Dao;
using Miletia.Common.PatchManagement.WindowsUpdate;

namespace Miletia.PatchManagement.Dao
{
    [Serializable]
    [EntityInfo(Name = "updates_history")]
    public class UpdateHistoryEntryPoco : Entity, IEquatable<UpdateHistoryEntryPoco>
    {
        /// <summary>
        /// BsonId(false) makes Thumbprint the LiteDB _id with no automatic id generation. Callers
        /// must set it before inserting, and a second entry with the same Thumbprint collides with
        /// the first in the collection.
        /// </summary>
        [LiteDB.BsonId(false)]
        public string Thumbprint { get; set; }
        public Guid Identifier { get; set; }
        /// <summary>
        /// Compared through DateTime.Equals, which looks only at Ticks, so equal ticks with a
        /// different Kind still count as equal.
        /// </summary>
        public DateTime Date { get; set; }
        public string Description { get; set; }
        public string ErrorCode { get; set; }
        public UpdateOperation Operation { get; set; }
        public OperationResultCode ResultCode { get; set; }
        public ServerSelection ServerSelection { get; set; }
        public string ServiceID { get; set; }
        public string SupportUrl { get; set; }
        public string Title { get; set; }
        public string ErrorMessage { get; set; }
        public UpdateCategory Category { get; set; }

        public override string ToString()
        {
            return $"[HistoryEntry#{Identifier}: {Title} - {Operation} - {ResultCode} - {Date}]";
        }

        /// <summary>
        /// Strings go through the static string.Equals, so two nulls match and a null never matches
        /// a non-null value. Enums compare by value.
        /// </summary>
        public bool Equals(UpdateHistoryEntryPoco other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return string.Equals(Thumbprint, other.Thumbprint)
                   && Identifier.Equals(other.Identifier)
                   && Date.Equals(other.Date)
                   && string.Equals(Description, other.Description)
                   && string.Equals(ErrorCode, other.ErrorCode)
                   && Operation == other.Operation
                   && ResultCode == other.ResultCode
                   && ServerSelection == other.ServerSelection
                   && string.Equals(ServiceID, other.ServiceID)
                   && string.Equals(SupportUrl, other.SupportUrl)
                   && string.Equals(Title, other.Title)
                   && string.Equals(ErrorMessage, other.ErrorMessage)
                   && Category == other.Category;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Requires an exact type match, so a derived-class instance never equals a base
            // instance with identical values, and equality stays symmetric.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((UpdateHistoryEntryPoco)obj);
        }

        /// <summary>
        /// Each step multiplies the running value by 397 and XORs in the next field. The unchecked
        /// block keeps overflow wrapping even under checked builds. Every property is settable, so
        /// changing one after using the entry as a set member or dictionary key leaves it in the
        /// wrong bucket.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                // Thumbprint is the one string hashed without a null guard, so a null Thumbprint
                // throws NullReferenceException here. Every other null string contributes 0.
                int hashCode = Thumbprint.GetHashCode();
                hashCode = (hashCode * 397) ^ Identifier.GetHashCode();
                hashCode = (hashCode * 397) ^ Date.GetHashCode();
                hashCode = (hashCode * 397) ^ (Description != null ? Description.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (ErrorCode != null ? ErrorCode.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (int)Operation;
                hashCode = (hashCode * 397) ^ (int)ResultCode;
                hashCode = (hashCode * 397) ^ (int)ServerSelection;
                hashCode = (hashCode * 397) ^ (ServiceID != null ? ServiceID.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (SupportUrl != null ? SupportUrl.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Title != null ? Title.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (ErrorMessage != null ? ErrorMessage.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (int)Category;
                return hashCode;
            }
        }
    }
}
