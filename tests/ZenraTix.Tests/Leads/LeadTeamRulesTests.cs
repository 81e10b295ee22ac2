using Quaretia.Shared.Leads;
using ZenraTix.Models.Lead;
using static ZenraTix.Tests.Leads.LeadCentreTests;

namespace ZenraTix.Tests.Leads;

/// <summary>The team rules the lead centre rests on: LeadCounterService against the lead sub-API.</summary>
public class LeadTeamRulesTests
{
    private static LeadCounterService Service => LeadCounterService.Current;

    private static async Task SignInAsync(string name)
    {
        await TestServer.LoginAsync(name, "abc123");
        Service.Start();
        await Service.RefreshAsync();
    }

    [Fact]
    public async Task NothingIsCapturedBeforeTheMainAccountEnablesCounting()
    {
        var account = TestServer.NewMainAccount();
        await SignInAsync(account.Name);

        Assert.Contains("business_window_unavailable", await Service.GetLeadCapturePlanAsync(1, "WA", Plan("wa:jid:6281234560101@c.us")));
        await Service.ReportLeadCaptureAsync(1, "WA", Observation("wa:jid:6281234560101@c.us", "promo", "m1"));
        Assert.Empty((await Service.QueryLocalDetailsAsync(new LeadQuery())).Items);
    }

    [Fact]
    public async Task TheSameCustomerOnTheSameAccountCountsOnceForTheTeam()
    {
        var main = await CountingTeamAsync();
        var child = await AppKit.NewChildAsync(main.User.Id);
        await Service.ReportLeadCaptureAsync(1, "WA", Observation("wa:jid:6281234560201@c.us", "promo", "m1"));
        await Service.SynchronizeAndReviewAsync();

        await SignInAsync(child);
        await Service.ReportLeadCaptureAsync(1, "WA", Observation("wa:jid:6281234560201@c.us", "promo again", "m2"));
        await Service.SynchronizeAndReviewAsync();
        var mine = (await Service.QueryLocalDetailsAsync(new LeadQuery())).Items.Single();
        Assert.Equal(("duplicate", "duplicate", main.User.Id), (mine.NewContactValidity, mine.ActivityValidity, mine.ActivityWinnerUserId));

        await SignInAsync(main.Name);
        var analysis = await Service.QueryAnalysisAsync(new LeadAnalysisRequest());
        Assert.Equal((1L, 1L), (analysis.NewContacts, analysis.KeywordHits));
    }

    [Fact]
    public async Task OnlyTheMainAccountChangesTeamSettings()
    {
        var main = await CountingTeamAsync();
        var child = await AppKit.NewChildAsync(main.User.Id);
        await SignInAsync(child);

        Assert.True(Service.CanUse);
        Assert.False(await Service.SaveSettingsAsync(new LeadSettings { Enabled = false }));
        Assert.False(await Service.SaveActivityAsync(new LeadActivity { Name = "x", StartUtc = DateTime.UtcNow, EndUtc = DateTime.UtcNow.AddDays(1) }));
        Assert.True(TestServer.Store.Read(d => d.LeadTeams[main.User.Id].Settings.Enabled));
    }

    [Fact]
    public async Task NewMaskingRulesRemaskUploadedRecords()
    {
        await CountingTeamAsync();
        await Service.ReportLeadCaptureAsync(1, "WA", Observation("wa:jid:6281234560301@c.us", "promo", "m1"));
        await Service.SynchronizeAndReviewAsync();
        Assert.Equal("+628******0301", (await Service.QueryDetailsAsync(new LeadQuery())).Items.Single().Event.MaskedPhone);

        var tighter = Service.CurrentSettings;
        tighter.PhonePrefixVisible = 2;
        tighter.PhoneSuffixVisible = 2;
        Assert.True(await Service.SaveSettingsAsync(tighter));
        await Service.SynchronizeAndReviewAsync();

        Assert.Equal("+62*********01", (await Service.QueryDetailsAsync(new LeadQuery())).Items.Single().Event.MaskedPhone);
    }

    [Fact]
    public async Task TestResetNeedsItsConfirmationAndStartsAnEmptyRound()
    {
        var main = await CountingTeamAsync();
        await Service.ReportLeadCaptureAsync(1, "WA", Observation("wa:jid:6281234560401@c.us", "promo", "m1"));
        await Service.SynchronizeAndReviewAsync();

        await Assert.ThrowsAnyAsync<Exception>(() => Service.ResetTestEpochAsync(0, "reset", "test"));
        var reset = await Service.ResetTestEpochAsync(0, "RESET TEST LEADS", "test");

        Assert.Equal(2, reset.Epoch);
        Assert.Equal(2, Service.CurrentConfiguration.Epoch);
        Assert.Empty((await Service.QueryDetailsAsync(new LeadQuery())).Items);
        Assert.Equal(0, (await Service.QueryAnalysisAsync(new LeadAnalysisRequest())).NewContacts);
    }

    [Fact]
    public async Task OnlyOneDeviceHoldsTheAutoReplyLeaseOfAnAccount()
    {
        var main = await CountingTeamAsync();

        Assert.True(await Service.TryAcquireReplyLeaseAsync("WA", SelfAccount, "wa:jid:6281234560501@c.us"));
        Assert.True(await Service.TryAcquireReplyLeaseAsync("WA", SelfAccount, "wa:jid:6281234560502@c.us"));
        TestServer.Store.Write(d => { d.LeadTeams[main.User.Id].Leases.Single().DeviceId = "another-device"; });

        Assert.False(await Service.TryAcquireReplyLeaseAsync("WA", SelfAccount, "wa:jid:6281234560501@c.us"));
    }
}
