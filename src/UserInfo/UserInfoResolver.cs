/*
 * Returns an IUserInfo already held by the container, otherwise a FallbackUserInfo built from the
 * current HTTP context.
 */
using System;

using EPiServer.ServiceLocation;

using Microsoft.AspNetCore.Http;

namespace Dalnonix.Graph.Cms.UserInfo;

internal class UserInfoResolver : IUserInfoResolver
{
	private readonly IHttpContextAccessor _httpContextAccessor;
	private readonly IServiceProvider _serviceProvider;

	public UserInfoResolver(IHttpContextAccessor httpContextAccessor, IServiceProvider serviceProvider)
	{
		_httpContextAccessor = httpContextAccessor;
		_serviceProvider = serviceProvider;
	}

	public IUserInfo GetUserInfo()
	{
		if (_serviceProvider.TryGetExistingInstance<IUserInfo>(out var result))
		{
			return result;
		}

		// A new fallback is built on each call, so it reads the context that is current at call
		// time.
		return new FallbackUserInfo(_httpContextAccessor);
	}
}
