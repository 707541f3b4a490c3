/*
 * Drives the panel's account flow against the local service: Connect shows a code, PollLink signs
 * in only once that code is approved, SignOut revokes the token at the service, and revoked
 * tokens, expired links and unreachable hosts each surface as their error. All tests share the
 * "service" collection, so xUnit runs them one after another rather than in parallel against the
 * same service.
 */
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static Pritanex.Revit.Tests.Harness;

namespace Pritanex.Revit.Tests;

[Collection("service")]
public class AccountTests
{
    [Fact]
    public async Task Connect_shows_the_code_and_signs_in_once_the_link_is_approved()
    {
        // Starts signed out, so the null token checked after the first poll can only reflect this
        // run.
        Store.SignOut();
        using var form = Panel(Sample());
        Service();
        await Run(form, "Connect");
        Assert.Matches("^[A-Z0-9]{3}-[A-Z0-9]{3}$", Field<Label>(form, "code").Text);
        Assert.True(Field<FlowLayoutPanel>(form, "accLink").Visible);
        await Run(form, "PollLink");               // not approved yet: keeps polling
        Assert.Null(Store.Token);
        // Approves with the code read from the panel's label, as a user would from the browser
        // page.
        Approve(Field<Label>(form, "code").Text);
        await Run(form, "PollLink");
        Assert.NotNull(Store.Token);
        // Expects the account name followed by the plan, "pro", shown capitalised.
        Assert.StartsWith("Shirin Rahimi · Pro", Field<Label>(form, "who").Text);
        Assert.True(Field<TabControl>(form, "tabs").Visible);
        Assert.False(Field<FlowLayoutPanel>(form, "accLink").Visible);
    }

    [Fact]
    public async Task Disconnect_revokes_the_token_at_the_service_and_signs_out_here()
    {
        using var form = Panel(Sample());
        await SignIn(form);
        string token = Store.Token!;
        await Run(form, "SignOut");
        Assert.Null(Store.Token);
        Assert.Equal(Strings.T("disconnected"), Note(form));
        // A second sign-out with the old token is answered "token", which shows the service no
        // longer knows it.
        Assert.Equal("token", Json.Str(await Api.SignOut(token), "code"));
    }

    [Fact]
    public async Task A_revoked_token_says_so_and_an_unreachable_service_says_network()
    {
        using var form = Panel(Sample());
        await SignIn(form);
        await Api.SignOut();
        await Run(form, "LoadTours", false);
        Assert.Equal(Strings.Error("token"), Note(form));
        // Port 9 on loopback normally has no listener, so the request fails before any HTTP reply
        // and the client is expected to report "network" rather than a service code.
        Api.Base = "http://127.0.0.1:9";
        try { Assert.Equal("network", Json.Str(await Api.Tours(), "code")); }
        finally { Service(); }
    }

    [Fact]
    public async Task An_expired_link_stops_polling_with_its_error()
    {
        Store.SignOut();
        using var form = Panel(Sample());
        Service();
        await Run(form, "Connect");
        // The wait outlasts the link only if the service runs with LINK_SECONDS below 3.5; the
        // service answers link_expired only for an unapproved link whose time has passed.
        await Task.Delay(3500);
        await Run(form, "PollLink");
        Assert.Equal(Strings.Error("link_expired"), Note(form));
        Assert.False(Field<FlowLayoutPanel>(form, "accLink").Visible);
        Assert.Null(Store.Token);
    }
}
