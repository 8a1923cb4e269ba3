/*
 * Builds a 400 response whose body is a list of strings, one per invalid model-state entry,
 * formatted as "key - msg1;msg2" with blank messages dropped. For example, key age with the errors
 * "too small" and "" yields "age - too small". An empty key yields only the joined messages.
 */
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Linq;

namespace TelreRex.Enterprise.App.Infrastructure
{
	public static class BadRequestCustomFormatter
	{
		public static BadRequestObjectResult Format(ActionContext context)
		{
			var errors = context.ModelState
				.Where(r => r.Value is not null && r.Value.ValidationState != Microsoft.AspNetCore.Mvc.ModelBinding.ModelValidationState.Valid)
				.Select(r => FormatCustomError(r.Key, r.Value!.Errors.Select(e => e.ErrorMessage).Where(msg => !string.IsNullOrWhiteSpace(msg))))
				.ToList();

			return new BadRequestObjectResult(errors);
		}

		internal static string FormatCustomError(string paramName, IEnumerable<string> errors)
		{
			var prefix = string.IsNullOrWhiteSpace(paramName) ? string.Empty : $"{paramName} - ";
			var reasonErrors = string.Join(';', errors);

			return $"{prefix}{reasonErrors}";
		}
	}
}
