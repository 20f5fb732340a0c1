/*
 * Exercises the viewer's two-pane file panel over a live session from Rig.Shared, browsing,
 * downloading and uploading between the panes. Both panes start in the one shared home folder.
 * Remote listings arrive asynchronously, so each remote step is followed by Rig.Until. Local
 * navigation is checked at once.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CysaLix;
using Xunit;

namespace CysaLix.Tests;

public class FileTests
{
    [Fact]
    public async Task BothSidesBrowseDownloadAndUpload()
    {
        using var rig = new Rig();
        var (host, viewer, link) = await rig.Shared();
        var remote = Directory.CreateDirectory(Path.Combine(Rig.Home, "Projekt-Dateien")).FullName;
        File.WriteAllText(Path.Combine(remote, "plan.txt"), "Plan");
        var local = Directory.CreateDirectory(Path.Combine(Rig.Home, "Ablage-Lokal")).FullName;
        File.WriteAllText(Path.Combine(local, "notiz.txt"), "Notiz");

        await viewer.OpenFiles(link);
        await Rig.Until(() => link.RemoteEntries.Any(entry => entry.Name == "Projekt-Dateien"));
        Assert.True(link.FilePanel);
        // Uploading with nothing selected on the local side only sets FileNote.
        await viewer.UploadSelected(link);
        Assert.Equal("Bitte zuerst links eine Datei wählen.", link.FileNote);

        await viewer.OpenRemote(link, link.RemoteEntries.Single(entry => entry.Name == "Projekt-Dateien"));
        await Rig.Until(() => link.RemoteDisplay == remote);
        await viewer.RemoteUp(link);
        await Rig.Until(() => link.RemoteDisplay == Rig.Home);
        await viewer.OpenRemote(link, link.RemoteEntries.Single(entry => entry.Name == "Projekt-Dateien"));
        await Rig.Until(() => link.RemoteDisplay == remote);

        viewer.OpenLocal(link, link.LocalEntries.Single(entry => entry.Name == "Ablage-Lokal"));
        Assert.Equal(local, link.LocalDisplay);
        // Opening a file entry on the remote side selects it rather than navigating, and
        // DownloadSelected then copies it into the current local folder.
        await viewer.OpenRemote(link, link.RemoteEntries.Single(entry => entry.Name == "plan.txt"));
        await viewer.DownloadSelected(link);
        await Rig.Until(() => link.LocalEntries.Any(entry => entry.Name == "plan.txt"));
        Assert.Equal("Plan", File.ReadAllText(Path.Combine(local, "plan.txt")));

        viewer.OpenLocal(link, link.LocalEntries.Single(entry => entry.Name == "notiz.txt"));
        await viewer.UploadSelected(link);
        await Rig.Until(() => link.RemoteEntries.Any(entry => entry.Name == "notiz.txt"));
        Assert.Equal("Notiz", File.ReadAllText(Path.Combine(remote, "notiz.txt")));
        // Both sides record each of the two transfers, one download and one upload.
        Assert.Equal(2, host.Transfers.Count);
        Assert.Equal(2, link.Transfers.Count);
    }
}
