/*
 * Parameterless lookup that returns user info; the source is left to the implementation.
 */
namespace Dalnonix.Graph.Cms.UserInfo;

internal interface IUserInfoResolver
{
    IUserInfo GetUserInfo();
}
