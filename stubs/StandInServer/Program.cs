// Stand-in for the servers that Calnevo talks to and that cannot be had here (account service,
// update manifest, team room server, broadcast room relay, stream chat). It binds to 127.0.0.1 only;
// each server stands under its own path. Start: dotnet StandInServer.dll --urls http://127.0.0.1:0
using StandInServer;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(args.SkipWhile(a => a != "--urls").Skip(1).FirstOrDefault() ?? "http://127.0.0.1:0");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Logging.AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
var app = builder.Build();
app.UseWebSockets();

AccountEndpoints.Map(app);
UpdateEndpoints.Map(app);
TeamRoomEndpoints.Map(app);
RelayEndpoints.Map(app);
ChatEndpoints.Map(app);

app.Run();
