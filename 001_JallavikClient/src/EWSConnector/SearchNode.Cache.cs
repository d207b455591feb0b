/*
 * Gives SearchNode its ContactsCache field, _cache, for use by its other parts.
 */
namespace Jallavik.Client.EWSConnector
{
    public partial class SearchNode
    {
        private ContactsCache _cache;
    }
}
