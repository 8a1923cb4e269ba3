/*
 * Registers the two authentication schemes the app accepts: JWT bearer tokens checked against the
 * supplied validation parameters, and Negotiate, which on Linux also gets an LDAP connection when
 * one can be created. Both schemes send challenges to the same handler. That handler suppresses
 * the default response and writes a 401 with WWW-Authenticate headers naming both schemes and a
 * JSON array holding one error message. Bearer tokens may also arrive in the access_token query
 * parameter on /hub paths. After Negotiate authenticates a name in name@REALM form, the principal
 * is rebuilt with that name rewritten to DOMAIN\name using the configured domain.
 */
using AdStorage;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authentication.Negotiate;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Microsoft.IdentityModel.Logging;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Net.Http.Headers;
using TelreRex.Enterprise.Localization.Reporters;
using System;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace TelreRex.Enterprise.App.Infrastructure
{
	public static class AuthenticationSchemesHelper
	{
		internal static AuthenticationBuilder AddAvailableAuthenticationSchemes(this AuthenticationBuilder builder, Lazy<DomainConfiguration> domainConfiguration, TokenValidationParameters tokenValidationParameters, ILoggerFactory loggerFactory)
		{
			// Each helper returns the same builder, so the two registrations chain.
			return builder.AddJwtScheme(tokenValidationParameters)
				.AddNegotiateScheme(domainConfiguration, loggerFactory);
		}

		static AuthenticationBuilder AddJwtScheme(this AuthenticationBuilder builder, TokenValidationParameters tokenValidationParameters)
		{
			// Keeps personally identifiable data such as token contents out of IdentityModel log
			// and exception messages.
			IdentityModelEventSource.ShowPII = false;
			builder.AddJwtBearer(options =>
			{
				options.RequireHttpsMetadata = false;
				options.TokenValidationParameters = tokenValidationParameters;

				// NOTE
				// SignalR sends the authentication token (which is stored in localStorage) as a url param "access_token" instead of looking in http headers.
				// because of that we need to hook the 'OnMessageReceived' event and grab the token from url manually. For an example see:
				// https://github.com/aspnet/Docs/blob/master/aspnetcore/signalr/authn-and-authz/sample/Startup.cs
				options.Events = new JwtBearerEvents
				{
					OnChallenge = ProcessChallenge,
					OnMessageReceived = context =>
					{
						// The query value is used only on paths starting with the /hub segment.
						// For example, /hub/events?access_token=abc sets the token to abc, while
						// /api/x?access_token=abc leaves Token unset and the Authorization header
						// is read as usual.
						StringValues accessToken = context.Request.Query["access_token"];
						PathString path = context.HttpContext.Request.Path;

						if (!string.IsNullOrEmpty(accessToken) && path.StartsWithSegments("/hub"))
						{
							context.Token = accessToken;
						}
						return Task.CompletedTask;
					}
				};
			});

			return builder;
		}

		static AuthenticationBuilder AddNegotiateScheme(this AuthenticationBuilder builder, Lazy<DomainConfiguration> domainConfiguration, ILoggerFactory loggerFactory)
		{
			builder.AddNegotiate(options =>
			{
				if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
				{
					var factory = new LdapConnectionsFactory(domainConfiguration, loggerFactory.CreateLogger<LdapConnectionsFactory>());
					// If no connection can be created, LDAP is not enabled and Negotiate runs with
					// its default settings.
					if (factory.TryCreate(out var ldapConnection))
					{
						options.EnableLdap(settings =>
						{
							settings.LdapConnection = ldapConnection;
							settings.Domain = domainConfiguration.Value.Domain;
						});
					}
				}

				options.Events = new NegotiateEvents
				{
					OnChallenge = ProcessChallenge,
					OnAuthenticated = context => RenameToDomainUser(context, domainConfiguration)
				};
			});

			return builder;
		}

		/// <summary>
		/// На Linux Negotiate называет пользователя name@REALM, а хранилища знают его как DOMAIN\name (LdapConnection:Domain)
		/// </summary>
		static Task RenameToDomainUser(AuthenticatedContext ctx, Lazy<DomainConfiguration> domainConfiguration)
		{
			if (ctx.Principal?.Identity is ClaimsIdentity { Name: { } name } identity && name.IndexOf('@') is > 0 and var at)
			{
				// Copies every claim except those of the name type and keeps the same
				// authentication, name and role claim types, so the identity stays authenticated
				// and role checks behave as before.
				var renamed = new ClaimsIdentity(identity.Claims.Where(c => c.Type != identity.NameClaimType), identity.AuthenticationType,
					identity.NameClaimType, identity.RoleClaimType);
				renamed.AddClaim(new Claim(identity.NameClaimType, $"{domainConfiguration.Value.Domain}\\{name[..at]}"));
				ctx.Principal = new ClaimsPrincipal(renamed);
			}
			return Task.CompletedTask;
		}

		static Task ProcessChallenge(ChallengeContext ctx)
		{
			// HandleResponse stops the scheme's built-in challenge, so only the response written
			// below is sent.
			ctx.HandleResponse();
			return ProcessChallengeGeneric(ctx);
		}

		static Task ProcessChallenge(JwtBearerChallengeContext ctx)
		{
			ctx.HandleResponse();
			return ProcessChallengeGeneric(ctx);
		}

		static Task ProcessChallengeGeneric<TOptions>(PropertiesContext<TOptions> ctx)
			where TOptions : AuthenticationSchemeOptions
		{
			// Once headers have been sent, status and headers can no longer be changed, so the
			// challenge is left as it is.
			if (ctx.Response.HasStarted)
				return Task.CompletedTask;

			ctx.Response.ContentType = "application/json";
			ctx.Response.StatusCode = 401;
			// Append is used so both scheme names are added as separate header values alongside
			// any values already present.
			ctx.Response.Headers.Append(HeaderNames.WWWAuthenticate, JwtBearerDefaults.AuthenticationScheme);
			ctx.Response.Headers.Append(HeaderNames.WWWAuthenticate, NegotiateDefaults.AuthenticationScheme);

			// The body is a JSON array with a single message string, e.g. ["..."], the same list
			// shape used for the 403 and 400 bodies.
			var json = JsonSerializer.Serialize(new[] { ErrorsMessages.UnauthorizedError });

			return ctx.Response.WriteAsync(json, Encoding.UTF8);
		}
	}
}
