// Stands in for the search filters, views, find results, responses and sync changes of the EWS Managed API.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public abstract class SearchFilter
    {
        internal abstract bool Matches(XElement e);

        /// <summary>The values a property has on an element of the data file, as text.</summary>
        internal static IEnumerable<string> ValuesOf(XElement e, PropertyDefinitionBase d)
        {
            if (d is ExtendedPropertyDefinition x)
                return e.Elements("Extended").Where(c => ExtendedPropertyDefinition.FromXml(c).SameAs(x)).Select(c => Conv.Text(x.Parse(c.Value)));
            var name = ((PropertyDefinition)d).Name;
            var v = MailboxData.Attr(e, name);
            return v == null ? new string[0] : name == "Categories" ? v.Split(';').Select(s => s.Trim()) : new[] { v };
        }

        public sealed class IsEqualTo : SearchFilter
        {
            readonly PropertyDefinitionBase _property;
            readonly object _value;
            public IsEqualTo(PropertyDefinitionBase propertyDefinition, object value) { _property = propertyDefinition; _value = value; }
            internal override bool Matches(XElement e) => ValuesOf(e, _property).Any(v => string.Equals(v, Conv.Text(_value), StringComparison.OrdinalIgnoreCase));
        }

        public sealed class Exists : SearchFilter
        {
            readonly PropertyDefinitionBase _property;
            public Exists(PropertyDefinitionBase propertyDefinition) { _property = propertyDefinition; }
            internal override bool Matches(XElement e) => ValuesOf(e, _property).Any();
        }

        public sealed class SearchFilterCollection : SearchFilter
        {
            readonly LogicalOperator _operator;
            readonly SearchFilter[] _filters;
            public SearchFilterCollection(LogicalOperator logicalOperator, params SearchFilter[] searchFilters) { _operator = logicalOperator; _filters = searchFilters; }
            internal override bool Matches(XElement e) => _operator == LogicalOperator.And ? _filters.All(f => f.Matches(e)) : _filters.Any(f => f.Matches(e));
        }
    }

    public abstract class ViewBase
    {
        public PropertySet PropertySet { get; set; }
    }

    public abstract class PagedView : ViewBase
    {
        /// <summary>
        /// The page size takes no check here, unlike the library's paged views, which throw an
        /// ArgumentException for a page size of zero or less.
        /// </summary>
        internal PagedView(int pageSize) { PageSize = pageSize; }
        public int PageSize { get; set; }
        /// <summary>
        /// A negative offset is kept as given, whereas the library's Offset setter throws an
        /// ArgumentException for it.
        /// </summary>
        public int Offset { get; set; }
    }

    public sealed class ItemView : PagedView
    {
        public ItemView(int pageSize) : base(pageSize) { }
        public ItemTraversal Traversal { get; set; }
    }

    public sealed class FolderView : PagedView
    {
        public FolderView(int pageSize) : base(pageSize) { }
        public FolderTraversal Traversal { get; set; }
    }

    public sealed class CalendarView : ViewBase
    {
        public CalendarView(DateTime startDate, DateTime endDate) { StartDate = startDate; EndDate = endDate; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int? MaxItemsReturned { get; set; }
    }

    public sealed class FindItemsResults<TItem> : IEnumerable<TItem> where TItem : Item
    {
        internal FindItemsResults(IEnumerable<TItem> items, int total, int? next) { Items = new Collection<TItem>(items.ToList()); TotalCount = total; NextPageOffset = next; }
        public Collection<TItem> Items { get; }
        public int TotalCount { get; }
        public int? NextPageOffset { get; }
        public bool MoreAvailable => NextPageOffset != null;
        public IEnumerator<TItem> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    public sealed class FindFoldersResults : IEnumerable<Folder>
    {
        internal FindFoldersResults(IEnumerable<Folder> folders, int total, int? next) { Folders = new Collection<Folder>(folders.ToList()); TotalCount = total; NextPageOffset = next; }
        public Collection<Folder> Folders { get; }
        public int TotalCount { get; }
        public int? NextPageOffset { get; }
        public bool MoreAvailable => NextPageOffset != null;
        public IEnumerator<Folder> GetEnumerator() => Folders.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Folders.GetEnumerator();
    }

    public class ServiceResponse
    {
        internal ServiceResponse(ServiceResponseException error = null)
        {
            Result = error == null ? ServiceResult.Success : ServiceResult.Error;
            ErrorCode = error?.ErrorCode ?? ServiceError.NoError;
            ErrorMessage = error?.Message;
        }
        public ServiceResult Result { get; }
        public ServiceError ErrorCode { get; }
        public string ErrorMessage { get; }
    }

    public sealed class GetItemResponse : ServiceResponse
    {
        internal GetItemResponse(Item item, ServiceResponseException error) : base(error) { Item = item; }
        public Item Item { get; }
    }

    public sealed class GetAttachmentResponse : ServiceResponse
    {
        internal GetAttachmentResponse(Attachment attachment, ServiceResponseException error) : base(error) { Attachment = attachment; }
        public Attachment Attachment { get; }
    }

    public sealed class ServiceResponseCollection<TResponse> : IEnumerable<TResponse> where TResponse : ServiceResponse
    {
        readonly List<TResponse> _responses;
        internal ServiceResponseCollection(IEnumerable<TResponse> responses) { _responses = responses.ToList(); }
        public int Count => _responses.Count;
        public TResponse this[int index] => _responses[index];
        /// <summary>
        /// Only Error or Success come out here, unlike the library, whose OverallResult is Warning
        /// when no response failed but at least one returned a warning.
        /// </summary>
        public ServiceResult OverallResult => _responses.Any(r => r.Result == ServiceResult.Error) ? ServiceResult.Error : ServiceResult.Success;
        public IEnumerator<TResponse> GetEnumerator() => _responses.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _responses.GetEnumerator();
    }

    public abstract class Change
    {
        public ChangeType ChangeType { get; internal set; }
    }

    public sealed class ItemChange : Change
    {
        public Item Item { get; internal set; }
        public ItemId ItemId { get; internal set; }
    }

    public sealed class FolderChange : Change
    {
        public Folder Folder { get; internal set; }
        public FolderId FolderId { get; internal set; }
    }

    public sealed class ChangeCollection<TChange> : IEnumerable<TChange> where TChange : Change
    {
        internal readonly List<TChange> List = new List<TChange>();
        public int Count => List.Count;
        public string SyncState { get; internal set; }
        public bool MoreChangesAvailable { get; internal set; }
        public IEnumerator<TChange> GetEnumerator() => List.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => List.GetEnumerator();
    }
}
