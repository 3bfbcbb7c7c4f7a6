/*
 * Contract for getting the current user's information.
 */
namespace Dalnonix.Graph.Cms.UserInfo
{
    public interface ICGUserInfoResolver
    {
        ICGUserInfo GetUserInfo();
    }
}
