using Microsoft.AspNetCore.Builder;
using ZenraTix.Models.Api.Member;
using ZenraTix.Models.Data;
using ZenraTix.Server;

namespace ZenraTix.Tests;

/// <summary>The server stand-in, hosted in-process once for the test run, with the client's settings pointed at it.</summary>
public static class TestServer
{
    private static readonly Lazy<(WebApplication App, string Url)> Instance = new(() =>
    {
        var app = ZenraTixServer.Create("http://127.0.0.1:0", Path.Combine(TestApp.DataRoot, "server-data.json"));
        app.StartAsync().GetAwaiter().GetResult();
        var url = app.Urls.First().TrimEnd('/') + "/";
        Environment.SetEnvironmentVariable("ZENRATIX_API_URL", url);
        Environment.SetEnvironmentVariable("ZENRATIX_WEB_URL", url);
        Environment.SetEnvironmentVariable("ZENRATIX_UPDATE_URL", url + "plus_releases");
        return (app, url);
    });

    public static string Url => Instance.Value.Url;

    public static ServerStore Store => Instance.Value.App.Store();

    /// <summary>A main account registered on the server (unique name per call).</summary>
    public static (string Name, string Password, UserRecord User) NewMainAccount()
    {
        var name = "u" + Guid.NewGuid().ToString("N")[..10];
        var user = Store.CreateMainAccount(name, name + "@example.com", "abc123");
        return (name, "abc123", user);
    }

    /// <summary>Logs in through the client's own MemberApi and makes the account the active user, as LoginWindowViewModel does.</summary>
    public static async Task<AuthInfo> LoginAsync(string name, string password)
    {
        _ = Url;
        var response = await new MemberApi().login(name, password);
        Assert.True(response.success, response.message);
        new Curruser().setActiveCurrUser(response.data);
        return response.data;
    }
}
