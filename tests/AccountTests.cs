/*
 * Exercises AppModel sign-in and plan checks against PortalStub through a Rig helper. The first
 * test signs in an unpaid account, grants the plan and refreshes, and checks that the session
 * survives in the folder until sign-out. The second signs in against a portal that is no longer
 * listening, then refreshes with a token the portal never issued.
 */
using System.Threading.Tasks;
using CysaLix;
using CysaLix.Stubs;
using Xunit;

namespace CysaLix.Tests;

public class AccountTests
{
    [Fact]
    public async Task SignInChecksThePlanAndKeepsTheToken()
    {
        using var rig = new Rig();
        var folder = Rig.NewFolder();
        var model = await rig.Model("ana@example.org", paid: false, folder: folder);
        Assert.True(model.SignedIn);
        Assert.Equal("", model.AccountPassword);
        Assert.True(model.AccessReady);
        Assert.False(model.AccessActive);
        await model.StartHost();
        // An unpaid plan keeps StartHost from leaving the home mode.
        Assert.Equal(AppMode.Home, model.Mode);

        rig.Portal.Grant("ana@example.org");
        await model.RefreshAccess();
        Assert.True(model.AccessActive);
        // A fresh model on the same folder reads the saved session.
        Assert.True(new AppModel(folder).SignedIn);

        model.SignOut();
        Assert.False(model.SignedIn);
        Assert.False(new AppModel(folder).SignedIn);
    }

    [Fact]
    public async Task FailedSignInAndRevokedTokenLeaveNoSession()
    {
        using var rig = new Rig();
        var model = rig.Point(new AppModel(Rig.NewFolder()));
        model.AccountEmail = "ana@example.org";
        Assert.False(model.CanSignIn);
        // Starting and then disposing a stub gives a URL with nothing listening, so the sign-in
        // fails to connect.
        var gone = new PortalStub();
        model.Settings.Portal = gone.Url;
        gone.Dispose();
        model.AccountPassword = "geheim";
        await model.SignIn();
        Assert.False(model.SignedIn);
        Assert.NotEqual("", model.AccountError);

        model.Settings.Portal = rig.Portal.Url;
        // The stub knows only the tokens it issued, so this one gets 401 and the model drops the
        // session.
        model.Settings.Token = "abgelaufen";
        await model.RefreshAccess();
        Assert.False(model.SignedIn);
        Assert.False(model.AccessReady);
    }
}
