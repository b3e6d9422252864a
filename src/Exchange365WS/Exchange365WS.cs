using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace Exchange365WS
{
    // The EWS SOAP client: FindItem only, over WCF with the XmlSerializer, in the EWS messages and
    // types namespaces, with just the types and members this plug-in uses.
    internal static class EwsNamespaces
    {
        public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    }

    /// <summary>
    /// The SOAP action and element names must match EWS exactly, so the contract uses the EWS
    /// messages namespace.
    /// </summary>
    [ServiceContract(Namespace = EwsNamespaces.Messages, ConfigurationName = "Exchange365WS.ExchangeServicePortType")]
    [XmlSerializerFormat(SupportFaults = true)]
    public interface ExchangeServicePortType
    {
        /// <summary>
        /// ReplyAction "*" accepts the reply whatever action it carries.
        /// </summary>
        [OperationContract(Action = EwsNamespaces.Messages + "/FindItem", ReplyAction = "*")]
        FindItemResponse FindItem(FindItemRequest request);
    }

    /// <summary>
    /// Each call goes through the WCF channel built from the given binding and address.
    /// </summary>
    public class ExchangeServicePortTypeClient : ClientBase<ExchangeServicePortType>, ExchangeServicePortType
    {
        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public FindItemResponse FindItem(FindItemRequest request) => Channel.FindItem(request);
    }

    /// <summary>
    /// Unwrapped: the headers go straight into the SOAP header and FindItem is the only body
    /// element.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class FindItemRequest
    {
        [MessageHeader(Namespace = EwsNamespaces.Types)] public ExchangeImpersonationType ExchangeImpersonation;
        [MessageHeader(Namespace = EwsNamespaces.Types)] public string MailboxCulture;
        [MessageHeader(Namespace = EwsNamespaces.Types)] public RequestServerVersion RequestServerVersion;
        [MessageHeader(Namespace = EwsNamespaces.Types)] public TimeZoneContextType TimeZoneContext;
        [MessageHeader(Namespace = EwsNamespaces.Types)] public DateTimePrecisionType DateTimePrecision;
        [MessageHeader(Namespace = EwsNamespaces.Types)] public ManagementRoleType ManagementRole;
        [MessageBodyMember(Namespace = EwsNamespaces.Messages, Order = 0)] public FindItemType FindItem;

        public FindItemRequest()
        {
        }

        public FindItemRequest(ExchangeImpersonationType exchangeImpersonation, string mailboxCulture, RequestServerVersion requestServerVersion,
            TimeZoneContextType timeZoneContext, DateTimePrecisionType dateTimePrecision, ManagementRoleType managementRole, FindItemType findItem)
        {
            ExchangeImpersonation = exchangeImpersonation;
            MailboxCulture = mailboxCulture;
            RequestServerVersion = requestServerVersion;
            TimeZoneContext = timeZoneContext;
            DateTimePrecision = dateTimePrecision;
            ManagementRole = managementRole;
            FindItem = findItem;
        }
    }

    [MessageContract(IsWrapped = false)]
    public class FindItemResponse
    {
        /// <summary>
        /// Named FindItemResponse1 because C# forbids a member named like its enclosing class; Name
        /// keeps the wire element "FindItemResponse".
        /// </summary>
        [MessageBodyMember(Name = "FindItemResponse", Namespace = EwsNamespaces.Messages, Order = 0)] public FindItemResponseType FindItemResponse1;
    }

    // The optional headers this plug-in leaves empty.
    [XmlType(Namespace = EwsNamespaces.Types)] public class ExchangeImpersonationType { }
    [XmlType(Namespace = EwsNamespaces.Types)] public class RequestServerVersion { }
    [XmlType(Namespace = EwsNamespaces.Types)] public class TimeZoneContextType { }
    [XmlType(Namespace = EwsNamespaces.Types)] public class ManagementRoleType { }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DateTimePrecisionType
    {
        Default
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemType
    {
        [XmlElement(Order = 0)] public ItemResponseShapeType ItemShape { get; set; }
        /// <summary>
        /// Only a CalendarViewType serializes here, as &lt;CalendarView&gt;; an object of any other
        /// type fails serialization.
        /// </summary>
        [XmlElement("CalendarView", typeof(CalendarViewType), Order = 1)] public object Item { get; set; }
        /// <summary>
        /// The ParentFolderIds wrapper lies in the messages namespace and its items in the types
        /// namespace.
        /// </summary>
        [XmlArray(Order = 2)] [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = EwsNamespaces.Types)] public DistinguishedFolderIdType[] ParentFolderIds { get; set; }
        /// <summary>
        /// A non-nullable enum attribute is always written, so Traversal="Shallow" is sent even
        /// when left unset.
        /// </summary>
        [XmlAttribute] public ItemQueryTraversalType Traversal { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DefaultShapeNamesType
    {
        AllProperties
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class CalendarViewType
    {
        [XmlAttribute] public int MaxEntriesReturned { get; set; }
        /// <summary>
        /// XmlSerializer writes MaxEntriesReturned only while this is true; it defaults to false,
        /// so the attribute is omitted.
        /// </summary>
        [XmlIgnore] public bool MaxEntriesReturnedSpecified { get; set; }
        [XmlAttribute] public DateTime StartDate { get; set; }
        [XmlAttribute] public DateTime EndDate { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class DistinguishedFolderIdType
    {
        [XmlAttribute] public DistinguishedFolderIdNameType Id { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DistinguishedFolderIdNameType
    {
        /// <summary>
        /// Lower case because the member name is the serialized value, and the folder id must be
        /// "calendar".
        /// </summary>
        calendar
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum ItemQueryTraversalType
    {
        Shallow
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class ArrayOfResponseMessagesType
    {
        /// <summary>
        /// Only FindItemResponseMessage elements are mapped; XmlSerializer skips elements it has no
        /// mapping for.
        /// </summary>
        [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))] public ResponseMessageType[] Items { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    [XmlInclude(typeof(FindItemResponseMessageType))]
    public class ResponseMessageType
    {
        public string MessageText { get; set; }
        public string ResponseCode { get; set; }
        /// <summary>
        /// Read as an attribute; a value outside these three names makes deserialization throw.
        /// </summary>
        [XmlAttribute] public ResponseClassType ResponseClass { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum ResponseClassType
    {
        Success,
        Warning,
        Error
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class FindItemParentType
    {
        [XmlElement("Items", typeof(ArrayOfRealItemsType))] public object Item { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ArrayOfRealItemsType
    {
        /// <summary>
        /// Only CalendarItem elements are read, so other item kinds in the folder are dropped.
        /// </summary>
        [XmlElement("CalendarItem", typeof(CalendarItemType))] public ItemType[] Items { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    [XmlInclude(typeof(CalendarItemType))]
    public class ItemType
    {
        public ItemIdType ItemId { get; set; }
        public string Subject { get; set; }
        /// <summary>
        /// Categories arrive as a list of &lt;String&gt; elements.
        /// </summary>
        [XmlArrayItem("String")] public string[] Categories { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ItemIdType
    {
        [XmlAttribute] public string Id { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class CalendarItemType : ItemType
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public bool IsAllDayEvent { get; set; }
        public string Location { get; set; }
    }
}
