/*
 * Read-only user name plus role names for one user.
 */
using System.Collections.Generic;

namespace Dalnonix.Graph.Cms.UserInfo;

internal interface IUserInfo
{
    string UserName { get; }

    IEnumerable<string> Roles { get; }
}
