/*
 * Checks unattended access and relay fingerprint handling with models that Rig signs in. The first
 * test enables access only after a password is set and joins with that password. It then reopens
 * the settings folder to regain the same device ID and disables access again. The second test
 * compares a fingerprint with the relay's, saves it and enforces it before hosting.
 */
using System.Linq;
using System.Threading.Tasks;
using CysaLix;
using Xunit;

namespace CysaLix.Tests;

public class DeviceTests
{
    [Fact]
    public async Task UnattendedAccessNeedsTheAccessPassword()
    {
        using var rig = new Rig();
        var folder = Rig.NewFolder();
        var device = await rig.Model("device@example.org", folder: folder);
        // Without a password set, enabling is refused and the model reports the reason in
        // AgentMessage rather than throwing.
        await device.EnableUnattended();
        Assert.False(device.UnattendedOn);
        Assert.Equal("Bitte zuerst ein Zugangspasswort festlegen.", device.AgentMessage);

        device.Password = "Zugang-1";
        await device.EnableUnattended();
        Assert.True(device.UnattendedOn);
        Assert.True(device.AgentOnline);
        Assert.Matches("^[1-9][0-9]{8}$", device.DeviceID);

        var viewer = await rig.Model("viewer@example.org");
        // A lower-case variant of the password is refused, so the comparison is case-sensitive,
        // and the agent does not go live.
        var denied = await Rig.Join(viewer, device.DeviceIdDisplay, "zugang-1");
        Assert.Equal("error", denied.State);
        Assert.False(device.AgentLive);
        var link = await Rig.Join(viewer, device.DeviceIdDisplay, "Zugang-1");
        Assert.Equal("live", link.State);
        Assert.True(device.AgentLive);
        Assert.False(link.RemoteControl);
        device.AllowControl = true;
        await Rig.Until(() => link.RemoteControl);

        // The next start listens again with the same device ID.
        var restarted = await rig.Model("device@example.org", folder: folder);
        // The reopened model comes online from its saved setting without a call to
        // EnableUnattended, so the test only waits.
        await Rig.Until(() => restarted.AgentOnline);
        Assert.Equal(device.DeviceID, restarted.DeviceID);
        restarted.PrepareToQuit();

        device.DisableUnattended();
        Assert.False(device.AgentOnline);
        Assert.False(new AppModel(folder).UnattendedOn);
    }

    [Fact]
    public async Task FingerprintIsCheckedAndSaved()
    {
        using var rig = new Rig();
        var model = await rig.Model("host@example.org");
        // Turns the relay fingerprint into lower-case colon-separated pairs, for example ABCD into
        // ab:cd; the probe still reports a match.
        model.Fingerprint = string.Join(":", rig.Relay.Fingerprint.ToLower().Chunk(2).Select(pair => new string(pair)));
        await model.ProbeCertificate();
        Assert.Equal($"Der Fingerabdruck stimmt überein; der Server zeigt {rig.Relay.Fingerprint}.", model.Status);

        model.Fingerprint = "00";
        await model.ProbeCertificate();
        Assert.StartsWith("Der Fingerabdruck weicht ab", model.Status);
        model.SaveFingerprint();
        await model.StartHost();
        // With a mismatching fingerprint saved, StartHost ends in error and the model stays on the
        // home screen.
        Assert.Equal(("error", AppMode.Home), (model.State, model.Mode));

        model.Fingerprint = "";
        model.SaveFingerprint();
        await model.StartHost();
        Assert.Equal(AppMode.Home, model.Mode);

        model.Fingerprint = rig.Relay.Fingerprint;
        model.SaveFingerprint();
        await model.StartHost();
        Assert.Equal(AppMode.Host, model.Mode);
    }
}
