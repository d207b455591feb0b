/*
 * XmlSerializer classes for the SendNotification body of an Exchange push notification. The root
 * holds ResponseMessages, and each item there is a SendNotificationResponseMessageType carrying
 * one Notification. That Notification lists its events in Items, paired index by index with
 * ItemsElementName. Message wrappers use the messages namespace and event types use the types
 * namespace, and both must match the incoming XML for elements to bind.
 */
using System;
using System.Xml.Serialization;

namespace Jallavik.Client.EWSXMLParser
{
    // Body of the SendNotification request an Exchange server posts to a push subscription's listener.

    [XmlRoot("SendNotification", Namespace = "http://schemas.microsoft.com/exchange/services/2006/messages", IsNullable = false)]
    [XmlType(Namespace = "http://schemas.microsoft.com/exchange/services/2006/messages")]
    public partial class SendNotificationResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages { get; set; }
    }

    [XmlType(Namespace = "http://schemas.microsoft.com/exchange/services/2006/messages")]
    public partial class ArrayOfResponseMessagesType
    {
        /// <summary>
        /// Only SendNotificationResponseMessage is mapped, so every entry is deserialized as that
        /// subtype and a cast to it reaches Notification.
        /// </summary>
        [XmlElement("SendNotificationResponseMessage", typeof(SendNotificationResponseMessageType))]
        public ResponseMessageType[] Items { get; set; }
    }

    [XmlType(Namespace = "http://schemas.microsoft.com/exchange/services/2006/messages")]
    [XmlInclude(typeof(SendNotificationResponseMessageType))]
    public partial class ResponseMessageType
    {
        /// <summary>
        /// The code is kept as text as sent, such as "NoError".
        /// </summary>
        public string ResponseCode { get; set; }
    }

    [XmlType(Namespace = "http://schemas.microsoft.com/exchange/services/2006/messages")]
    public partial class SendNotificationResponseMessageType : ResponseMessageType
    {
        public NotificationType Notification { get; set; }
    }

    [XmlType(Namespace = "http://schemas.microsoft.com/exchange/services/2006/types")]
    public partial class NotificationType
    {
        public string SubscriptionId { get; set; }
        public string PreviousWatermark { get; set; }
        /// <summary>
        /// When true, the server has further events after this batch for the same subscription.
        /// </summary>
        public bool MoreEvents { get; set; }

        /// <summary>
        /// Each element name selects the runtime type. CreatedEvent, DeletedEvent and NewMailEvent
        /// all become BaseObjectChangedEventType, so the type alone cannot tell them apart and the
        /// choice identifier records the name.
        /// </summary>
        [XmlElement("CopiedEvent", typeof(MovedCopiedEventType))]
        [XmlElement("CreatedEvent", typeof(BaseObjectChangedEventType))]
        [XmlElement("DeletedEvent", typeof(BaseObjectChangedEventType))]
        [XmlElement("ModifiedEvent", typeof(ModifiedEventType))]
        [XmlElement("MovedEvent", typeof(MovedCopiedEventType))]
        [XmlElement("NewMailEvent", typeof(BaseObjectChangedEventType))]
        [XmlElement("StatusEvent", typeof(BaseNotificationEventType))]
        [XmlChoiceIdentifier("ItemsElementName")]
        public BaseNotificationEventType[] Items { get; set; }

        /// <summary>
        /// ItemsElementName[i] names the element that produced Items[i]. For example, a
        /// DeletedEvent gives Items[0] as a BaseObjectChangedEventType with ItemsElementName[0] =
        /// DeletedEvent. XmlSerializer fills this array while reading Items.
        /// </summary>
        [XmlElement("ItemsElementName")]
        [XmlIgnore]
        public ItemsChoiceType[] ItemsElementName { get; set; }
    }

    /// <summary>
    /// The member names must equal the element names exactly, because the serializer matches them
    /// by name.
    /// </summary>
    [XmlType(Namespace = "http://schemas.microsoft.com/exchange/services/2006/types", IncludeInSchema = false)]
    public enum ItemsChoiceType
    {
        CopiedEvent,
        CreatedEvent,
        DeletedEvent,
        ModifiedEvent,
        MovedEvent,
        NewMailEvent,
        StatusEvent,
    }

    [XmlType(Namespace = "http://schemas.microsoft.com/exchange/services/2006/types")]
    [XmlInclude(typeof(BaseObjectChangedEventType))]
    public partial class BaseNotificationEventType
    {
        /// <summary>
        /// The watermark of this event; a new subscription can resume after it.
        /// </summary>
        public string Watermark { get; set; }
    }

    [XmlType(Namespace = "http://schemas.microsoft.com/exchange/services/2006/types")]
    [XmlInclude(typeof(ModifiedEventType))]
    [XmlInclude(typeof(MovedCopiedEventType))]
    public partial class BaseObjectChangedEventType : BaseNotificationEventType
    {
        public DateTime TimeStamp { get; set; }

        /// <summary>
        /// Item holds a FolderIdType or an ItemIdType depending on which element was present, so a
        /// type test tells a folder event from an item event.
        /// </summary>
        [XmlElement("FolderId", typeof(FolderIdType))]
        [XmlElement("ItemId", typeof(ItemIdType))]
        public object Item { get; set; }

        public FolderIdType ParentFolderId { get; set; }
    }

    [XmlType(Namespace = "http://schemas.microsoft.com/exchange/services/2006/types")]
    public partial class ModifiedEventType : BaseObjectChangedEventType
    {
        public int UnreadCount { get; set; }

        /// <summary>
        /// This follows the Specified pattern: it is true only when UnreadCount was in the XML, and
        /// otherwise UnreadCount stays 0.
        /// </summary>
        [XmlIgnore]
        public bool UnreadCountSpecified { get; set; }
    }

    [XmlType(Namespace = "http://schemas.microsoft.com/exchange/services/2006/types")]
    public partial class MovedCopiedEventType : BaseObjectChangedEventType
    {
        /// <summary>
        /// Item1 holds the id before the move or copy, as a folder id or an item id like Item.
        /// </summary>
        [XmlElement("OldFolderId", typeof(FolderIdType))]
        [XmlElement("OldItemId", typeof(ItemIdType))]
        public object Item1 { get; set; }

        public FolderIdType OldParentFolderId { get; set; }
    }

    [XmlType(Namespace = "http://schemas.microsoft.com/exchange/services/2006/types")]
    public partial class FolderIdType
    {
        /// <summary>
        /// Id and ChangeKey are read from attributes, not child elements.
        /// </summary>
        [XmlAttribute]
        public string Id { get; set; }

        [XmlAttribute]
        public string ChangeKey { get; set; }
    }

    [XmlType(Namespace = "http://schemas.microsoft.com/exchange/services/2006/types")]
    public partial class ItemIdType
    {
        [XmlAttribute]
        public string Id { get; set; }

        [XmlAttribute]
        public string ChangeKey { get; set; }
    }
}
