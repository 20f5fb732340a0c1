/*
 * Checks that a hosted session accepts only the shown session password, including from a viewer
 * written directly as packets through Wire. It also checks that stopping the host sends the viewer
 * into retrying.
 */
using System.Threading.Tasks;
using CysaLix;
using Xunit;

namespace CysaLix.Tests;

public class ShareTests
{
    [Fact]
    public async Task HostIsJoinedWithTheShownPasswordOnly()
    {
        using var rig = new Rig();
        var host = await rig.Model("host@example.org");
        await host.StartHost();
        Assert.Equal(AppMode.Host, host.Mode);
        Assert.Matches("^[A-Z]{6}$", host.Code);
        Assert.Equal("waiting", host.State);

        var viewer = await rig.Model("viewer@example.org");
        var denied = await Rig.Join(viewer, host.CodeDisplay, "falsch");
        Assert.Equal("error", denied.State);
        // A wrong password ends in error without retrying, and the host keeps waiting for another
        // viewer.
        Assert.False(denied.Notice!.Retrying);
        Assert.Equal("waiting", host.State);

        // A viewer played over the wire: its clipboard text reaches the host.
        using (var wire = await Wire.Open(viewer.Settings))
        {
            await wire.Send(new Packet { Kind = "join", Code = host.Code });
            // The upper-cased display password is accepted, so this comparison ignores case.
            await wire.Send(new Packet { Kind = "hello", Text = host.SessionPasswordDisplay.ToUpper(), Name = "spiel@example.org" });
            Assert.Equal("welcome", (await wire.Read())!.Kind);
            Assert.Equal("live", host.State);
            await wire.Send(new Packet { Kind = "clip", Text = "Hallo" });
            await Rig.Until(() => host.ClipPreview == "Hallo");
        }

        var link = await Rig.Join(viewer, host.CodeDisplay, host.SessionPasswordDisplay);
        Assert.Equal("live", link.State);
        Assert.Equal("Verbunden mit viewer@example.org", host.Status);
        Assert.False(link.RemoteControl);
        host.ToggleSessionControl(true);
        await Rig.Until(() => link.RemoteControl);

        host.Stop();
        Assert.Equal(AppMode.Home, host.Mode);
        Assert.Equal("", host.Code);
        // The viewer does not get an error at once but starts retrying the vanished host.
        await Rig.Until(() => link.Notice is { Retrying: true });
    }
}
