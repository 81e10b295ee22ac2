// Stand-in for the vendor's ZenraTix backend server (not available), written from the client's calls.
// Usage: dotnet run --project stubs/server [--urls http://127.0.0.1:5080]
// Data file: env ZENRATIX_SERVER_DATA (default ./zenratix-server-data.json).
using ZenraTix.Server;

var url = ZenraTixServer.DefaultUrl;
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--urls" && i + 1 < args.Length) url = args[i + 1];
    else if (args[i].StartsWith("--urls=", StringComparison.Ordinal)) url = args[i]["--urls=".Length..];
}
var dataFile = Environment.GetEnvironmentVariable("ZENRATIX_SERVER_DATA");
if (string.IsNullOrWhiteSpace(dataFile)) dataFile = Path.Combine(Directory.GetCurrentDirectory(), "zenratix-server-data.json");

var app = ZenraTixServer.Create(url, dataFile);
app.Logger.LogInformation("ZenraTix stand-in server on {Url}, data file {File}", url, Path.GetFullPath(dataFile));
app.Run();
