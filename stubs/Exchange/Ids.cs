// Stands in for the identifier types of the EWS Managed API (ItemId, FolderId, Mailbox, alternate ids).
using System;

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>
    /// The library's ServiceId carries a ChangeKey beside the UniqueId; this stub has only
    /// UniqueId, and its equality and hash use that alone.
    /// </summary>
    public abstract class ServiceId
    {
        internal ServiceId(string uniqueId) { UniqueId = uniqueId; }
        public string UniqueId { get; internal set; }
        public override bool Equals(object obj) => obj is ServiceId o && o.GetType() == GetType() && UniqueId != null && UniqueId == o.UniqueId;
        public override int GetHashCode() => (UniqueId ?? "").GetHashCode();
        public override string ToString() => UniqueId ?? "";
    }

    public sealed class ItemId : ServiceId
    {
        public ItemId(string uniqueId) : base(uniqueId) { }
        public static implicit operator ItemId(string uniqueId) => new ItemId(uniqueId);
    }

    public sealed class FolderId : ServiceId
    {
        public FolderId(string uniqueId) : base(uniqueId) { }
        public FolderId(WellKnownFolderName folderName) : base(null) { FolderName = folderName; }
        public FolderId(WellKnownFolderName folderName, Mailbox mailbox) : this(folderName) { Mailbox = mailbox; }

        public WellKnownFolderName? FolderName { get; }
        public Mailbox Mailbox { get; }

        public static implicit operator FolderId(WellKnownFolderName folderName) => new FolderId(folderName);
        public static implicit operator FolderId(string uniqueId) => new FolderId(uniqueId);

        public override bool Equals(object obj)
        {
            if (!(obj is FolderId o)) return false;
            if (FolderName != null || o.FolderName != null)
                return FolderName == o.FolderName && string.Equals(Mailbox?.Address, o.Mailbox?.Address, StringComparison.OrdinalIgnoreCase);
            return base.Equals(obj);
        }
        public override int GetHashCode() => FolderName != null ? FolderName.GetHashCode() : base.GetHashCode();
        public override string ToString() => FolderName == null ? base.ToString() : Mailbox == null ? FolderName.ToString() : FolderName + " (" + Mailbox + ")";
    }

    public sealed class Mailbox
    {
        public Mailbox(string smtpAddress) { Address = smtpAddress; }
        public string Address { get; set; }
        public static implicit operator Mailbox(string smtpAddress) => new Mailbox(smtpAddress);
        public override string ToString() => Address ?? "";
    }

    public abstract class AlternateIdBase
    {
        public IdFormat Format { get; set; }
    }

    public class AlternateId : AlternateIdBase
    {
        public AlternateId() { }
        public AlternateId(IdFormat format, string id, string mailbox) { Format = format; UniqueId = id; Mailbox = mailbox; }
        public string UniqueId { get; set; }
        public string Mailbox { get; set; }
    }

    public class AlternatePublicFolderId : AlternateIdBase
    {
        public string FolderId { get; set; }
    }

    public class AlternatePublicFolderItemId : AlternatePublicFolderId
    {
        public string ItemId { get; set; }
    }
}
