using System.Collections.Generic;
using Google.Contacts;

namespace AldeMexLib.Contacs
{
    /// <summary>The account's contact groups, read once when it is built.</summary>
    public class GroupsEngine
    {
        public GroupsEngine(ContactsRequest request, Settings settings)
        {
            foreach (Group group in request.GetGroups().Entries)
            {
                GroupsIds[group.Id] = group.Title;
            }
        }

        /// <summary>Group title by the group's id href, as memberships name it.</summary>
        public Dictionary<string, string> GroupsIds { get; } = new Dictionary<string, string>();
    }
}
