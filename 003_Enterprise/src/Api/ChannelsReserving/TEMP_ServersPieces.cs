// TEMP: names the namespace VideoServersApi for VideoServerConverter.cs until branch `servers` (which gives that file its own
// alias) is merged; then deleted.
global using VideoServersApi = TelreRex.Enterprise.SDK.API.VideoServersApi;
