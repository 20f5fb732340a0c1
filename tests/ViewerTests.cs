/*
 * Tests the viewer side: two sessions at once, one with a host played packet by packet through
 * Wire. It also covers a file dropped onto a host and the retry and give-up sequence when the
 * relay disappears.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using CysaLix;
using Xunit;

namespace CysaLix.Tests;

public class ViewerTests
{
    [Fact]
    public async Task TwoSessionsShowWhatTheirHostsSend()
    {
        using var rig = new Rig();
        var (host, viewer, first) = await rig.Shared();

        // The second host is played over the wire.
        using var played = await Wire.Open(host.Settings);
        await played.Send(new Packet { Kind = "host" });
        var code = (await played.Read())!.Code!;
        viewer.JoinCode = code;
        viewer.JoinPassword = "otp";
        viewer.JoinName = "Werkstatt";
        _ = viewer.StartViewer();
        // The played host first sees a peer packet, then the viewer's hello carrying the join
        // password and the account email.
        Assert.Equal("peer", (await played.Read())!.Kind);
        var hello = (await played.Read())!;
        Assert.Equal(("hello", "otp", "viewer@example.org"), (hello.Kind, hello.Text, hello.Name));
        await played.Send(new Packet { Kind = "welcome", Name = "PC-2" });
        await played.Send(new Packet { Kind = "screens", Screens = new List<ScreenInfo> { new(0, "Links"), new(1, "Rechts") } });
        await played.Send(new Packet { Kind = "frame", Data = new byte[] { 1, 2, 3 }, Index = 1 });
        var second = viewer.FocusedLink!;
        await Rig.Until(() => second.Frame != null);
        Assert.Equal(("Werkstatt", "live", 2, 1), (second.Label, second.State, second.Screens.Count, second.ActiveScreen));
        Assert.Equal(new byte[] { 1, 2, 3 }, second.Frame);
        // SelectScreen sends a screen packet with the chosen index to the host.
        await viewer.SelectScreen(second, 0);
        var chosen = (await played.Read())!;
        Assert.Equal(("screen", 0), (chosen.Kind, chosen.Index));

        viewer.FocusedViewer = first.Id;
        Assert.Same(first, viewer.FocusedLink);
        // Closing the focused viewer leaves no viewer focused rather than moving focus to the one
        // left.
        viewer.CloseViewer(first.Id);
        Assert.Equal(new[] { second }, viewer.Viewers);
        Assert.Null(viewer.FocusedLink);
    }

    [Fact]
    public async Task DroppedFileReachesTheHostsDownloads()
    {
        using var rig = new Rig();
        var (host, viewer, link) = await rig.Shared();
        var file = Path.Combine(Rig.NewFolder(), "bericht-drop.txt");
        File.WriteAllText(file, "Inhalt");

        await viewer.SendFile(link, file);
        // The received file lands in Downloads under the shared HOME, which here is also the
        // host's home.
        var arrived = Path.Combine(Rig.Home, "Downloads", "bericht-drop.txt");
        await Rig.Until(() => host.Transfers.Count == 1);
        Assert.Equal("Inhalt", File.ReadAllText(arrived));
        Assert.Equal("Gesendet: bericht-drop.txt", Assert.Single(link.Transfers).Label);
    }

    [Fact]
    public async Task LostRelayIsRetriedThenGivenUp()
    {
        // Not wrapped in using, because Dispose is the step under test: it shuts the relay and
        // portal down mid-session.
        var rig = new Rig();
        var (host, viewer, link) = await rig.Shared();

        rig.Dispose();
        // The link first reports retrying with AppModel.RetryLimit as its limit, then gives up and
        // ends in error; the host does the same.
        await Rig.Until(() => link.Notice is { Retrying: true, Limit: AppModel.RetryLimit });
        await Rig.Until(() => link.Notice is { Retrying: false });
        Assert.Equal("error", link.State);
        await Rig.Until(() => host.Notice is { Retrying: false });
        Assert.Equal("error", host.State);
    }
}
