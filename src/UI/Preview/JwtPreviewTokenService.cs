/*
 * Turns preview tokens into signed JWT strings and back again. The constructor builds one HMAC key
 * from the configured Base64 secret, or a random key when none is set. Protecting writes the app
 * key, subject and roles as claims under a fixed issuer and audience. Unprotecting checks
 * signature, issuer and audience, then rebuilds the token from the claims and the expiry.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;

using EPiServer.Security;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Microsoft.IdentityModel.Tokens;

using Dalnonix.Graph.Core.Configuration;

namespace Dalnonix.Graph.Cms.UI.Preview;

/// <summary>
/// Implementation of <see cref="PreviewTokenService"/> which uses JWT tokens for the conversion.
/// </summary>
internal sealed class JwtPreviewTokenService : PreviewTokenService
{
	/// <summary>
	/// Shared handler. MapInboundClaims false keeps claim names such as sub and role exactly as
	/// written, so the name and role claim types set during validation match them.
	/// </summary>
	private static readonly JwtSecurityTokenHandler JwtSecurityTokenHandler = new() { MapInboundClaims = false };
	private readonly TimeProvider _timeProvider;
	private readonly GraphOptions _contentGraphConnectionOptions;
	private readonly SecurityKey _signingKey;
	private readonly ILogger<JwtPreviewTokenService> _logger;
	/// <summary>
	/// Used as both issuer and audience, and a token must carry it in both fields to validate.
	/// </summary>
	private const string Issuer = "graph";
	private const string RoleClaimType = "role";
	private const string AppKeyClaimType = "appKey";

	public JwtPreviewTokenService(TimeProvider timeProvider, IOptions<GraphOptions> options, ILogger<JwtPreviewTokenService> logger, ILoggerFactory loggerFactory)
		: base(loggerFactory)
	{
		_timeProvider = timeProvider;

		_contentGraphConnectionOptions = options.Value;
		_logger = logger;

		if (string.IsNullOrEmpty(_contentGraphConnectionOptions.Secret))
		{
			_logger.MissingSecret();
			// A random 32-byte key is made per instance, so tokens it signs validate only in this
			// same service instance, not after a restart or on another server.
			_signingKey = new SymmetricSecurityKey(RandomNumberGenerator.GetBytes(32));
			return;
		}

		// Convert.FromBase64String throws on a secret that is not Base64, so construction fails in
		// that case.
		_signingKey = new SymmetricSecurityKey(Convert.FromBase64String(_contentGraphConnectionOptions.Secret));
	}

	protected override DateTimeOffset UtcNow => _timeProvider.GetUtcNow();

	protected override bool TryProtectPreviewToken(PreviewToken token, [NotNullWhen(true)] out string? protectedToken)
	{
		protectedToken = null;

		// Only a claims-based user can be written into a token; otherwise the method returns false
		// and the result stays null.
		if (token.User is not ClaimsPrincipal principal || principal.Identity is not ClaimsIdentity identity)
		{
			_logger.NotClaimsPrincipal();
			return false;
		}

		var securityTokenDescriptor = new SecurityTokenDescriptor
		{
			SigningCredentials = new SigningCredentials(_signingKey, SecurityAlgorithms.HmacSha256),
			Audience = Issuer,
			Issuer = Issuer,
			Expires = token.Expires.UtcDateTime,
			Subject = new ClaimsIdentity()
		};

		securityTokenDescriptor.Subject.AddClaim(new Claim(AppKeyClaimType, _contentGraphConnectionOptions.AppKey));

		// The subject comes from the identity name when set, otherwise an existing sub claim is
		// copied. If neither exists the token is still issued, just without sub.
		if (!string.IsNullOrEmpty(identity.Name))
		{
			securityTokenDescriptor.Subject.AddClaim(new Claim(JwtRegisteredClaimNames.Sub, identity.Name));
		}
		else
		{
			var sub = principal.FindFirst(JwtRegisteredClaimNames.Sub);
			if (sub is not null)
			{
				securityTokenDescriptor.Subject.AddClaim(sub);
			}
			else
			{
				_logger.MissingSubject();
			}
		}

		// Roles are read with the identity's own role type but written as plain role claims,
		// matching RoleClaimType in validation, so they come back as roles.
		foreach (var role in identity.FindAll(identity.RoleClaimType))
		{
			securityTokenDescriptor.Subject.AddClaim(new Claim(RoleClaimType, role.Value));
		}

		var securityToken = JwtSecurityTokenHandler.CreateToken(securityTokenDescriptor);

		protectedToken = JwtSecurityTokenHandler.WriteToken(securityToken);

		return true;
	}

	protected override bool TryUnprotectPreviewToken(string protectedToken, [NotNullWhen(true)] out PreviewToken? token)
	{
		token = null;

		try
		{
			// ValidateToken throws on any failed check, and the catch turns that into a false
			// result after logging.
			var principal = JwtSecurityTokenHandler.ValidateToken(protectedToken, new()
			{
				NameClaimType = JwtRegisteredClaimNames.Sub,
				RoleClaimType = RoleClaimType,
				IssuerSigningKey = _signingKey,
				ValidAudience = Issuer,
				ValidateAudience = true,
				ValidIssuer = Issuer,
				ValidateIssuer = true,
				ValidateIssuerSigningKey = true,
				ValidateLifetime = false // don't validate lifetime as we need the expiry time value for creating the new token
			}, out var securityToken);

			// Expires is taken from the token's ValidTo. Because lifetime is not validated, an
			// expired token still returns true here.
			token = new PreviewToken
			{
				User = principal,
				Expires = securityToken.ValidTo
			};

			return true;
		}
		catch (Exception ex)
		{
			_logger.ValidateTokenFailed(ex);
		}

		return false;
	}
}
