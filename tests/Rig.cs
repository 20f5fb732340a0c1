/*
 * Sets up what every test shares: RelayStub and PortalStub instances, AppModels pointed at them
 * and signed in, and helpers to join a viewer and poll for conditions. The module initializer runs
 * once for the test assembly. It gives all models one temporary HOME and a 200 ms retry pause.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CysaLix;
using CysaLix.Stubs;
using Xunit;

namespace CysaLix.Tests;

/// <summary>A relay and a portal stand-in, and models signed in against them.</summary>
public sealed class Rig : IDisposable
{
    public readonly RelayStub Relay = new();
    public readonly PortalStub Portal = new();

    [ModuleInitializer]
    internal static void Setup()
    {
        Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("cysalix-home").FullName);
        AppModel.RetryPause = TimeSpan.FromMilliseconds(200);
    }

    public static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public static string NewFolder() => Directory.CreateTempSubdirectory("cysalix").FullName;

    /// <summary>
    /// Copies the portal URL, relay address and relay fingerprint into the model's settings so
    /// fingerprint checks match this relay; returns the same model.
    /// </summary>
    public AppModel Point(AppModel model)
    {
        model.Settings.Portal = Portal.Url;
        model.Settings.Server = $"127.0.0.1:{Relay.Port}";
        model.Settings.Fingerprint = Relay.Fingerprint;
        return model;
    }

    public async Task<AppModel> Model(string email, bool paid = true, string? folder = null)
    {
        if (paid)
            Portal.Grant(email);
        var model = Point(new AppModel(folder ?? NewFolder()));
        model.AccountEmail = email;
        model.AccountPassword = "geheim";
        await model.SignIn();
        return model;
    }

    /// <summary>A host sharing its screen and a viewer joined to it.</summary>
    public async Task<(AppModel Host, AppModel Viewer, ViewerLink Link)> Shared()
    {
        var host = await Model("host@example.org");
        await host.StartHost();
        var viewer = await Model("viewer@example.org");
        return (host, viewer, await Join(viewer, host.Code, host.SessionPassword));
    }

    /// <summary>Joins through the model; a host that has not listened again yet is asked once more.</summary>
    public static async Task<ViewerLink> Join(AppModel viewer, string code, string password)
    {
        // Retries only while the notice says the code was not found, at most 31 attempts, closing
        // the failed link and pausing 100 ms each time.
        for (var attempt = 0; ; attempt++)
        {
            viewer.JoinCode = code;
            viewer.JoinPassword = password;
            // StartViewer is not awaited; FocusedLink is read straight after, so it must already
            // point at the new link.
            _ = viewer.StartViewer();
            var link = viewer.FocusedLink!;
            await Until(() => link.State != "connecting");
            if (link.State == "live" || link.Notice?.Message.Contains("nicht gefunden") != true || attempt == 30)
                return link;
            viewer.CloseViewer(link.Id);
            await Task.Delay(100);
        }
    }

    public static async Task Until(Func<bool> condition)
    {
        // Polls every 20 ms for at most 750 rounds, roughly 15 seconds, then asserts once more so
        // a timeout fails the test.
        for (var i = 0; i < 750 && !condition(); i++)
            await Task.Delay(20);
        Assert.True(condition());
    }

    public void Dispose()
    {
        Relay.Dispose();
        Portal.Dispose();
    }
}
