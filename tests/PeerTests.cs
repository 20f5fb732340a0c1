/*
 * Checks that a joined host is kept as a favourite and a recent peer and is read back by a new
 * AppModel on the same folder. The peer is then reconnected, edited, unfavourited and forgotten.
 */
using System.Linq;
using System.Threading.Tasks;
using CysaLix;
using Xunit;

namespace CysaLix.Tests;

public class PeerTests
{
    [Fact]
    public async Task ConnectionsAreKeptAsFavouritesAndHistory()
    {
        using var rig = new Rig();
        var host = await rig.Model("host@example.org");
        await host.StartHost();
        var folder = Rig.NewFolder();
        var viewer = await rig.Model("viewer@example.org", folder: folder);
        viewer.JoinName = "Büro";
        viewer.JoinFavorite = true;
        viewer.JoinRemember = true;
        var link = await Rig.Join(viewer, host.CodeDisplay, host.SessionPasswordDisplay);
        viewer.CloseViewer(link.Id);

        var peer = Assert.Single(rig.Point(new AppModel(folder)).Favorites);
        Assert.Equal(("Büro", host.Code, host.SessionPasswordDisplay), (peer.Title, peer.Code, peer.Password));
        peer = viewer.Peers.Single();
        Assert.Equal(peer, viewer.Recents.First());

        viewer.JoinPassword = "";
        // Closing the viewer lets the host fall back to waiting before the bookmark connects
        // again.
        await Rig.Until(() => host.State == "waiting");
        _ = viewer.ConnectBookmark(peer);
        await Rig.Until(() => host.State == "live");

        // UpdatePeer returns null on success and a non-null result otherwise. ABC is rejected and
        // abc-def is stored as ABCDEF. An empty password with true keeps the saved one, while
        // false drops it. After that, true with nothing saved fails.
        Assert.NotNull(viewer.UpdatePeer(peer, "Büro", "ABC", "", true));
        Assert.Null(viewer.UpdatePeer(peer, "Zuhause", "abc-def", "", true));
        Assert.Equal(("Zuhause", "ABCDEF", host.SessionPasswordDisplay), (peer.Name, peer.Code, peer.Password));
        Assert.Null(viewer.UpdatePeer(peer, "Zuhause", "ABCDEF", "", false));
        Assert.Null(peer.Password);
        Assert.NotNull(viewer.UpdatePeer(peer, "Zuhause", "ABCDEF", "", true));

        viewer.ToggleFavorite(peer);
        Assert.Empty(viewer.Favorites);
        viewer.ForgetPeer(peer);
        Assert.Empty(rig.Point(new AppModel(folder)).Recents);
    }
}
