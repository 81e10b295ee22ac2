using Avalonia.Headless.XUnit;
using ZenraTix.Models.Data;
using ZenraTix.Models.Data.Context;
using ZenraTix.Models.Data.Entity;
using ZenraTix.TransControls.CacheSet;
using ZenraTix.TransControls.Update;

namespace ZenraTix.Tests.Shell;

/// <summary>Settings → cache settings, and Help → online update.</summary>
public class SettingsAndUpdateTests
{
    [AvaloniaFact]
    public async Task CacheDaysAreSavedAndShownAgain()
    {
        var (name, password, _) = TestServer.NewMainAccount();
        await TestServer.LoginAsync(name, password);
        var window = new CacheSetWindow();
        window.Show();
        var vm = (CacheSetViewModel)window.DataContext!;
        vm.CacheDays = 3; vm.TrCacheDays = 5;
        vm.OkCommand.Execute(null);
        window.Close();

        var again = (CacheSetViewModel)new CacheSetWindow().DataContext!;
        Assert.Equal((3, 5), (again.CacheDays, again.TrCacheDays));
    }

    [AvaloniaFact]
    public async Task ClearingRemovesTheUsersChatLogAndTranslationCache()
    {
        var (other, otherPassword, otherUser) = TestServer.NewMainAccount();
        var (name, password, user) = TestServer.NewMainAccount();
        AddRows(otherUser.Id, DateTime.Now);
        AddRows(user.Id, DateTime.Now);
        await TestServer.LoginAsync(name, password);
        var vm = (CacheSetViewModel)new CacheSetWindow().DataContext!;

        vm.ClearTrCacheCommand.Execute(null);
        Assert.Equal((0, 1), Rows(user.Id));
        vm.ClearCacheCommand.Execute(null);
        Assert.Equal((0, 0), Rows(user.Id));
        Assert.Equal((1, 1), Rows(otherUser.Id));
    }

    [AvaloniaFact]
    public async Task StartingTheProgramPrunesRowsOlderThanTheSavedDays()
    {
        var (name, password, user) = TestServer.NewMainAccount();
        await TestServer.LoginAsync(name, password);
        var vm = (CacheSetViewModel)new CacheSetWindow().DataContext!;
        vm.CacheDays = 3; vm.TrCacheDays = 5;
        vm.OkCommand.Execute(null);
        AddRows(user.Id, DateTime.Now.AddDays(-2));
        AddRows(user.Id, DateTime.Now.AddDays(-4));
        AddRows(user.Id, DateTime.Now.AddDays(-6));

        new LoginWindow();

        await TestUi.Until(() => Rows(user.Id) == (1, 2));
    }

    [AvaloniaFact]
    public async Task OnlineUpdateFindsNoNewVersionOnTheFeed()
    {
        _ = TestServer.Url;
        _ = VelopackOnce.Value;
        var window = new UpdateOnlineWindow();
        window.Show();
        var vm = (UpdateOnlineViewModel)window.DataContext!;

        await vm.DoUpdate();

        Assert.Equal("当前已是最新版本。", vm.UpdatePrompt);
        Assert.False(vm.IsReInit);
    }

    /// <summary>The program's start-up Velopack set-up (Program.Main runs it first).</summary>
    private static readonly Lazy<bool> VelopackOnce = new(() => { Program.BuildVelopackApp().Run(); return true; });

    private static void AddRows(string uid, DateTime when)
    {
        using (var log = new ChatLogContext())
        {
            log.tbl_chatlog.Add(new ChatLogEntity { chatlog_id = Random.Shared.NextInt64(), chatlog_uid = uid, chatlog_chatid = "c", chatlog_source = "hi", chatlog_target = "你好", chatlog_createtime = when });
            log.SaveChanges();
        }
        using var cache = new ChatCacheContext();
        cache.tbl_chatcache.Add(new ChatCacheEntity { chatcache_id = Random.Shared.NextInt64(), chatcache_uid = uid, chatcache_source = "hi", chatcache_target = "你好", chatcache_updatetime = when });
        cache.SaveChanges();
    }

    private static (int Log, int Cache) Rows(string uid)
    {
        using var log = new ChatLogContext();
        using var cache = new ChatCacheContext();
        return (log.tbl_chatlog.Count(r => r.chatlog_uid == uid), cache.tbl_chatcache.Count(r => r.chatcache_uid == uid));
    }
}
