// A plain stand-in for the Ralratec API, kept in memory, not the platform. It answers the client
// library on this machine: it checks the key and, when a signing secret is set, the request
// signature, stores what it is sent and computes its answers from that. It has no AI, telephony,
// WhatsApp or video work behind it.
//
//   dotnet run --project stubs/RalratecServer -- --urls http://127.0.0.1:5080
await RalratecServer.StandIn.Build(args).RunAsync();
