/*
 * Replaces the default response for an action whose feature is disabled with HTTP 403 and a
 * one-element list holding the forbidden error message. The names of the disabled features are not
 * included in the body.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.FeatureManagement.Mvc;
using TelreRex.Enterprise.Localization.Reporters;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TelreRex.Enterprise.App.Infrastructure
{
	public class RedirectDisabledFeatureHandler : IDisabledFeaturesHandler
	{
		public RedirectDisabledFeatureHandler()
		{

		}

		public Task HandleDisabledFeatures(IEnumerable<string> features, ActionExecutingContext context)
		{
			var message = new List<string> { ErrorsMessages.ForbiddenError };
			context.Result = new ObjectResult(message) { StatusCode = 403 };

			return Task.CompletedTask;
		}
	}
}
