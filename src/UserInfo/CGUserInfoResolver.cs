/*
 * Supplies the user name and roles sent with proxied queries: the resolver returns an ICGUserInfo
 * from the container when one is available and otherwise falls back to EpiOIDCCGUserInfo, which
 * reads the current HTTP user.
 */
using System;
using System.Linq;
using System.Security.Claims;
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Http;

namespace Dalnonix.Graph.Cms.UserInfo;

internal class CGUserInfoResolver : ICGUserInfoResolver
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IServiceProvider _serviceProvider;

    public CGUserInfoResolver(IHttpContextAccessor httpContextAccessor, IServiceProvider serviceProvider)
    {
        _httpContextAccessor = httpContextAccessor;
        _serviceProvider = serviceProvider;
    }
    public ICGUserInfo GetUserInfo()
    {
        try
        {
            // An InvalidOperationException from this lookup triggers the fallback below.
            return _serviceProvider.GetInstance<ICGUserInfo>();
        }
        catch (InvalidOperationException)
        {
            // default to EpiOIDCCGUserInfo
            return new EpiOIDCCGUserInfo(_httpContextAccessor);
        }
    }
}
internal class EpiOIDCCGUserInfo : ICGUserInfo
{
    private readonly ClaimsPrincipal _user;

    public EpiOIDCCGUserInfo(IHttpContextAccessor contextAccessor)
    {
        // The user is captured when the object is built; with no HTTP context it is null, giving
        // an empty name and no roles.
        _user = contextAccessor.HttpContext?.User;
    }
    public string UserName => _user?.Identity?.Name ?? string.Empty;

    /// <summary>
    /// Only claims whose type is exactly "role" count, so roles carried under any other claim type
    /// are not included.
    /// </summary>
    public System.Collections.Generic.IEnumerable<string> Roles => _user?.Claims.Where(c => c.Type == "role").Select(c => c.Value)?.ToList() ?? System.Linq.Enumerable.Empty<string>();
}
