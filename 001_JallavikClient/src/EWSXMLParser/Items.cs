/*
 * Turns Exchange Web Services notification data into one event model with item and folder
 * subclasses. Parse takes a raw notification from the XML schema types plus the choice tag naming
 * its element. It builds an item or folder event from the changed object's id, fills in the parent
 * folder and timestamp, adds the previous ids for moved or copied events, and maps the tag to an
 * EventType. The implicit operators build the same model from the managed API's ItemEvent and
 * FolderEvent, so both sources produce MyItemEvent or MyFolderEvent. The remaining classes are
 * XML-serializable shapes for a serialized security context and a reply body.
 */
using System;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Exchange.WebServices.Autodiscover;
using System.Xml.Serialization;

namespace Jallavik.Client.EWSXMLParser
{
    /// <summary>
    /// Shared fields of item and folder events; Parse leaves OldParentFolderId null except for
    /// moved or copied events.
    /// </summary>
    public class MyNotificationEvent
    {
        public EventType EventType { get; set; }
        public FolderId OldParentFolderId { get; set; }
        public FolderId ParentFolderId { get; set; }
        public DateTime TimeStamp { get; set; }
        /// <summary>
        /// eventType must be a BaseObjectChangedEventType. Whether the result is an item or folder
        /// event depends on the runtime type of its Item, while EventType comes only from
        /// itemsChoiceType, not from the class of eventType.
        /// </summary>
        public static MyNotificationEvent Parse(BaseNotificationEventType eventType, ItemsChoiceType itemsChoiceType)
        {
            MyNotificationEvent ev = null;
            BaseObjectChangedEventType objchangedEvent = eventType as BaseObjectChangedEventType;
            // A FolderIdType yields a folder event; any other Item is read as an ItemIdType.
            if (objchangedEvent.Item is FolderIdType)
            {
                ev = new MyFolderEvent();
                (ev as MyFolderEvent).FolderId = new FolderId((objchangedEvent.Item as FolderIdType).Id);
            }
            else
            {
                ev = new MyItemEvent();
                (ev as MyItemEvent).ItemId = new ItemId((objchangedEvent.Item as ItemIdType).Id);
            }
            ev.ParentFolderId = new FolderId(objchangedEvent.ParentFolderId.Id);
            ev.TimeStamp = objchangedEvent.TimeStamp;
            // Modified events are tested before the moved/copied branch, and the last branch
            // covers every other object-changed event, so only moved or copied events get a
            // previous parent.
            if (eventType is ModifiedEventType)
            {
                ev.OldParentFolderId = null;
            }
            else if (eventType is MovedCopiedEventType)
            {
                MovedCopiedEventType movedCopiedEvent = eventType as MovedCopiedEventType;
                ev.OldParentFolderId = new FolderId(movedCopiedEvent.OldParentFolderId.Id);
                // Item1 holds the object's id before the move or copy; its string id is converted
                // to ItemId or FolderId to match the subclass chosen above.
                if (ev is MyItemEvent)
                {
                    (ev as MyItemEvent).OldItemId = (ItemId)(movedCopiedEvent.Item1 as ItemIdType).Id;
                }
                else
                {
                    (ev as MyFolderEvent).OldFolderId = (FolderId)(movedCopiedEvent.Item1 as FolderIdType).Id;
                }
            }
            else if(eventType is BaseObjectChangedEventType)
            {
                ev.OldParentFolderId = null;
            }

            // A tag not matched here leaves EventType at the enum's default value.
            switch (itemsChoiceType)
            {
                case ItemsChoiceType.CopiedEvent:
                    ev.EventType = EventType.Copied;
                    break;
                case ItemsChoiceType.CreatedEvent:
                    ev.EventType = EventType.Created;
                    break;
                case ItemsChoiceType.DeletedEvent:
                    ev.EventType = EventType.Deleted;
                    break;
                case ItemsChoiceType.ModifiedEvent:
                    ev.EventType = EventType.Modified;
                    break;
                case ItemsChoiceType.MovedEvent:
                    ev.EventType = EventType.Moved;
                    break;
                case ItemsChoiceType.NewMailEvent:
                    ev.EventType = EventType.NewMail;
                    break;
                case ItemsChoiceType.StatusEvent:
                    ev.EventType = EventType.Status;
                    break;
            }
            return ev;
        }

    }

    public class MyItemEvent:MyNotificationEvent
    {
        public ItemId ItemId { get; set;}
        public ItemId OldItemId { get; set; }

        /// <summary>
        /// Copies each field one to one, so an ItemEvent can be assigned wherever a MyItemEvent is
        /// expected.
        /// </summary>
        public static implicit operator MyItemEvent(ItemEvent i)
        {
            return new MyItemEvent() { ItemId = i.ItemId, OldItemId = i.OldItemId, EventType = i.EventType, OldParentFolderId = i.OldParentFolderId, ParentFolderId = i.ParentFolderId, TimeStamp = i.TimeStamp };
        }
    }
    public class MyFolderEvent : MyNotificationEvent
    {
        public FolderId FolderId { get; set; }
        public FolderId OldFolderId { get; set; }
        /// <summary>
        /// Only the FolderEvent conversion fills this; Parse never sets it, so it stays null on
        /// parsed events.
        /// </summary>
        public int? UnreadCount { get; set; }

        public static implicit operator MyFolderEvent(FolderEvent f)
        {
            return new MyFolderEvent() { FolderId = f.FolderId, OldFolderId = f.OldFolderId, EventType = f.EventType, OldParentFolderId = f.OldParentFolderId, ParentFolderId = f.ParentFolderId, TimeStamp = f.TimeStamp, UnreadCount = f.UnreadCount };
        }
    }
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.microsoft.com/exchange/services/2006/types")]
    [System.Xml.Serialization.XmlRootAttribute("SerializedSecurityContext", Namespace = "http://schemas.microsoft.com/exchange/services/2006/types", IsNullable = false)]
    public partial class SerializedSecurityContextType
    {

        /// <summary>
        /// Backing fields for XmlSerializer; each public property maps to a child element of the
        /// same name in the EWS types namespace.
        /// </summary>
        private string userSidField;

        private SidAndAttributesType[] groupSidsField;

        private SidAndAttributesType[] restrictedGroupSidsField;

        private string primarySmtpAddressField;



        public string UserSid
        {
            get
            {
                return this.userSidField;
            }
            set
            {
                this.userSidField = value;
            }
        }

        /// <summary>
        /// Each array entry is written as a GroupIdentifier element inside GroupSids.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute("GroupIdentifier", IsNullable = false)]
        public SidAndAttributesType[] GroupSids
        {
            get
            {
                return this.groupSidsField;
            }
            set
            {
                this.groupSidsField = value;
            }
        }

        /// <summary>
        /// Each array entry is written as a RestrictedGroupIdentifier element inside
        /// RestrictedGroupSids.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute("RestrictedGroupIdentifier", IsNullable = false)]
        public SidAndAttributesType[] RestrictedGroupSids
        {
            get
            {
                return this.restrictedGroupSidsField;
            }
            set
            {
                this.restrictedGroupSidsField = value;
            }
        }

        public string PrimarySmtpAddress
        {
            get
            {
                return this.primarySmtpAddressField;
            }
            set
            {
                this.primarySmtpAddressField = value;
            }
        }
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.microsoft.com/exchange/services/2006/types")]
    public partial class SidAndAttributesType
    {

        private string securityIdentifierField;

        private uint attributesField;

        public string SecurityIdentifier
        {
            get
            {
                return this.securityIdentifierField;
            }
            set
            {
                this.securityIdentifierField = value;
            }
        }

        /// <summary>
        /// Serialized as an attribute of the element instead of a child element.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public uint Attributes
        {
            get
            {
                return this.attributesField;
            }
            set
            {
                this.attributesField = value;
            }
        }
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.microsoft.com/exchange/services/2006/types")]
    public partial class ReplyBody
    {
        private string messageField;
        private string langField;
        public string Message {
            get
            {
                return this.messageField;
            }
            set
            {
                this.messageField = value;
            }
        }
        /// <summary>
        /// Qualified with the XML namespace, so this property reads and writes the standard
        /// xml:lang attribute.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute(Form = System.Xml.Schema.XmlSchemaForm.Qualified, Namespace = "http://www.w3.org/XML/1998/namespace")]
        public string lang {
            get {
                return this.langField;
            }
            set {
                this.langField = value;
            }
        }

    }
}
