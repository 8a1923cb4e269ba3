/*
 * Issues and validates HS256 JWTs for two kinds of users. Enterprise users are signed with a
 * 32-byte key generated once in Create. Analytics-server users are signed with a key the caller
 * supplies. CreateTokenValidationParameters matches the first kind, with the same issuer, audience
 * and key and no clock skew. Each token carries id, name and role claims and is valid for 30
 * minutes from its issue time.
 */
using Microsoft.IdentityModel.Tokens;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;

namespace TelreRex.Enterprise.App.Services
{
	public class JwtFactory : IJwtFactory
	{
		public const string AuthenticationSchemeName = "Bearer";

		//
		// Token
		//

		const string Issuer = "TelreRex.Analytics";
		const string Audience = "TelreRex.Client";
		const string Type = "Token";
		const int Lifetime = 30; // in minutes

		/// <summary>
		/// Create draws fresh random bytes, so tokens signed by one factory do not validate against
		/// parameters from another factory.
		/// </summary>
		readonly byte[] _key;

		JwtFactory(byte[] key)
		{
			_key = key;
		}

		public static JwtFactory Create(Func<int, IGuardantErrorReporter, byte[]?> getRandomBytes, IReportersFactory reportersFactory)
		{
			// The reporter is disposed when Create returns; it serves only the random-byte call
			// below.
			using var reporter = reportersFactory.CreateGuardantErrorReporter(null);

			var key = getRandomBytes(32, reporter); // Length security key

			return new JwtFactory(key);
		}

		public string CreateToken(AuthenticatedUser<EnterpriseRoles> user)
		{
			var claimsIdentity = BuildClaims(user, Issuer, AuthenticationSchemeName);
			return CreateToken(claimsIdentity);
		}

		string CreateToken(ClaimsIdentity claimsIdentity)
		{
			var key = CreateSymmetricSecurityKey(_key);

			// NotBefore is the issue time and Expires is 30 minutes later. With zero clock skew, a
			// token issued at 12:00:00 is rejected after 12:30:00.
			var time = DateTime.UtcNow;
			var tokenDescriptor = new SecurityTokenDescriptor
			{
				Issuer = Issuer,
				Audience = Audience,
				Subject = claimsIdentity,
				NotBefore = time,
				Expires = time.Add(TimeSpan.FromMinutes(Lifetime)),
				SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256)
			};

			var tokenHandler = new JwtSecurityTokenHandler();
			var securityToken = tokenHandler.CreateToken(tokenDescriptor);
			return tokenHandler.WriteToken(securityToken);
		}

		public bool TryCreateToken(AuthenticatedUser<AnalyticsServerPermissions> user, byte[] securityKey, DateTime time, ICreateTokenReporter reporter, out string? token)
		{
			try
			{
				var key = new SymmetricSecurityKey(securityKey);

				// ToUniversalTime treats Local and Unspecified values as local time and leaves a
				// UTC value unchanged.
				var timeUtc = time.ToUniversalTime();
				var tokenHandler = new JwtSecurityTokenHandler();
				var tokenDescriptor = new SecurityTokenDescriptor
				{
					Issuer = Issuer,
					Audience = Audience,
					Subject = BuildClaims(user, Issuer, AuthenticationSchemeName),
					NotBefore = timeUtc,
					Expires = timeUtc.Add(TimeSpan.FromMinutes(Lifetime)),
					SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256)
				};

				var securityToken = tokenHandler.CreateToken(tokenDescriptor);

				token = tokenHandler.WriteToken(securityToken);

				return true;
			}
			catch (Exception ex)
			{
				// Any exception from building or signing the token goes to the reporter and
				// becomes a false result with an empty token instead of propagating.
				reporter.CreateTokenError(ex);

				token = string.Empty;

				return false;
			}
		}

		public TokenValidationParameters CreateTokenValidationParameters()
		{
			// The key is built the same way as for signing, including the KeyId, so the key id
			// written into issued tokens matches this key.
			var key = CreateSymmetricSecurityKey(_key);

			// A default ClaimsIdentity uses ClaimTypes.Name and ClaimTypes.Role, the same types
			// BuildClaims writes, so the user's name and role checks work on validated tokens.
			return new TokenValidationParameters
			{
				ValidateIssuer = true,
				ValidateAudience = true,
				ValidateLifetime = true,
				ClockSkew = TimeSpan.Zero,
				ValidateIssuerSigningKey = true,
				ValidIssuer = Issuer,
				ValidAudience = Audience,
				IssuerSigningKey = key,
				AuthenticationType = Type,
				NameClaimType = new ClaimsIdentity().NameClaimType,
				RoleClaimType = new ClaimsIdentity().RoleClaimType
			};
		}

		//
		//	Helpers
		//
		static SymmetricSecurityKey CreateSymmetricSecurityKey(byte[] key)
		{
			var symmetricSecurityKey = new SymmetricSecurityKey(key);
			// KeyId is the uppercase hex SHA-256 of the key bytes, always 64 characters, and it is
			// written as the key id of signed tokens.
			symmetricSecurityKey.KeyId = Convert.ToHexString(SHA256.HashData(key));

			return symmetricSecurityKey;
		}

		static ClaimsIdentity BuildClaims<TRole>(AuthenticatedUser<TRole> user, string issuer, string authenticationType)
		{
			// Each claim records the issuer constant as its issuer, and the role is stored as its
			// ToString text.
			var claims = new List<Claim>
			{
				new(ClaimTypes.NameIdentifier, user.Identity.Id.ToString(), ClaimValueTypes.String, issuer),
				new(ClaimTypes.Name, user.Identity.UserName.ToString(), ClaimValueTypes.String, issuer),
				new(ClaimsIdentity.DefaultRoleClaimType, user.Role.ToString(), ClaimValueTypes.String, issuer)
			};

			// Giving an authentication type marks the identity as authenticated; TryCreateToken
			// produces the same claim layout.
			return new ClaimsIdentity(claims, authenticationType);
		}
	}
}
