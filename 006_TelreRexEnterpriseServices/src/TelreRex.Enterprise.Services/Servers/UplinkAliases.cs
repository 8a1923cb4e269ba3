// The video-server SDK's listener and server are generic in the server id (stubs/TelreRex.VideoServer); the program names them with its own id.
global using UplinkServersListener = TelreRex.Networking.UplinkServersListener<TelreRex.Enterprise.Domain.Shared.VideoServerId>;
global using UplinkedServer = TelreRex.Networking.UplinkedServer<TelreRex.Enterprise.Domain.Shared.VideoServerId>;
