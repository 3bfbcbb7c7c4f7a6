/*
 * Reads the user name and the role claims from the current request's identity, giving an empty
 * name and no roles when there is no claims identity.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;

using Microsoft.AspNetCore.Http;

namespace Dalnonix.Graph.Cms.UserInfo;

/// <summary>
/// Default implementation if no <see cref="IUserInfo"/> is registered to the container. This implementation
/// will return a value based on http context accessor. In case there is not LoggedIn User or no HttpContext available,
/// an empty string will be passed to Dalnonix CMS.
/// </summary>
internal class FallbackUserInfo : IUserInfo
{
	/// <summary>
	/// Captured once at construction, so the instance reflects the request that was current then.
	/// Roles match the identity's own RoleClaimType and are rebuilt into a new list on each read.
	/// </summary>
	private readonly ClaimsIdentity? _identity;

	public FallbackUserInfo(IHttpContextAccessor contextAccessor)
		=> _identity = contextAccessor.HttpContext?.User?.Identity as ClaimsIdentity;

	/// <inheritdoc />
	public string UserName => _identity?.Name ?? string.Empty;

	/// <inheritdoc />
	public IEnumerable<string> Roles
		=> _identity?.FindAll(_identity.RoleClaimType)?.Select(c => c.Value)?.ToList() ?? Enumerable.Empty<string>();
}
