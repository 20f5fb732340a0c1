#nullable enable
// Starts the stand-in relay and portal for a local try of the program: dotnet run --project stubs -- [relayPort] [portalPort]

using System;
using System.Threading;
using CysaLix.Stubs;

var relayPort = args.Length > 0 ? int.Parse(args[0]) : 7443;
var portalPort = args.Length > 1 ? int.Parse(args[1]) : 7080;
using var relay = new RelayStub(relayPort);
using var portal = new PortalStub(portalPort);
Console.WriteLine($"Relay (Server): 127.0.0.1:{relay.Port}");
Console.WriteLine($"Relay fingerprint: {relay.Fingerprint}");
Console.WriteLine($"Portal: {portal.Url}");
Thread.Sleep(Timeout.Infinite);
