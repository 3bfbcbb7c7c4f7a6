/*
 * Contract for a user's name and role names.
 */
using System.Collections.Generic;

namespace Dalnonix.Graph.Cms.UserInfo
{
    public interface ICGUserInfo
    {
        string UserName { get; }
        IEnumerable<string> Roles { get; }
    }
}
