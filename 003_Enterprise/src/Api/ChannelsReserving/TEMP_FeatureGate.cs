// TEMP: stands in for Microsoft.FeatureManagement.AspNetCore until branch `start` adds the package, and names the namespace
// VideoServersApi for VideoServerConverter.cs until branch `servers` does; deleted at the merge of main.
global using VideoServersApi = TelreRex.Enterprise.SDK.API.VideoServersApi;

namespace Microsoft.FeatureManagement.Mvc;

internal sealed class FeatureGateAttribute(string feature) : Attribute;
