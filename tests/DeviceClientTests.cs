/*
 * Exercises the Windows connection manager's device calls over HTTPS against a DeviceResponder on
 * loopback. Each test registers JSON bodies under "METHOD /path", calls the manager, and then
 * checks either the parsed result or the requests the responder recorded. The last test instead
 * drives LoopbackDeviceProxy with plain TCP sockets.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using DorreRel.Core.Models;
using DorreRel.Platform.Windows;

namespace DorreRel.Tests;

/// <summary>WindowsFl5ConnectionManager's HTTPS client against a responder on this machine.</summary>
public sealed class DeviceClientTests : IDisposable
{
    private readonly DeviceResponder _device = new();
    private readonly WindowsFl5ConnectionManager _manager = new();

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own responder on a fresh
    /// port and a manager aimed at it; Dispose stops that responder.
    /// </summary>
    public DeviceClientTests() => _manager.SetSessionDeviceTarget(_device.BaseUrl);

    public void Dispose() => _device.Dispose();

    /// <summary>
    /// Registers the getNetwork reply with eth0 set to the given address and wlan0 fixed at
    /// 10.0.0.7. Calling it again overwrites the previous body.
    /// </summary>
    private void DeviceNetworkIs(string ethernetAddress) =>
        _device.Bodies["GET /api/getNetwork"] =
            "{\"network\":{\"connectionStatus\":1,\"wifiSSID\":\"Mock Home\",\"ipAdresses\":[" +
            "{\"name\":\"eth0\",\"address\":\"" + ethernetAddress + "\"},{\"name\":\"wlan0\",\"address\":\"10.0.0.7\"}]}}";

    [Fact]
    public async Task GetDeviceNetwork_ReadsTheNetworkBlock()
    {
        DeviceNetworkIs("10.0.0.5");

        // The expected record takes the SSID and the eth0 address from the JSON body, not wlan0's
        // 10.0.0.7.
        Assert.Equal(new Fl5DeviceNetwork(true, true, "Mock Home", "10.0.0.5"), await _manager.GetDeviceNetworkAsync());
    }

    [Fact]
    public async Task DeviceHasInternet_NotOnItsOwnAccessPointSubnet()
    {
        DeviceNetworkIs("192.168.4.2");
        Assert.False(await _manager.DeviceHasInternetAsync());

        DeviceNetworkIs("10.0.0.5");
        Assert.True(await _manager.DeviceHasInternetAsync());
    }

    [Fact]
    public async Task CheckDeviceInternet_MapsTheUpdateCheck()
    {
        // Both "offline" and "timeout" must come out as Offline, and "up_to_date" as Online. Each
        // pass replaces the single body stored for the updates call.
        foreach (var (status, expected) in new[]
        {
            ("offline", DeviceInternetStatus.Offline),
            ("timeout", DeviceInternetStatus.Offline),
            ("up_to_date", DeviceInternetStatus.Online),
        })
        {
            _device.Bodies["PUT /api/updates"] = "{\"status\":\"" + status + "\"}";
            Assert.Equal(expected, await _manager.CheckDeviceInternetAsync());
        }
    }

    [Fact]
    public async Task PushStaWifi_SendsNoPasswordToAnUnverifiedDevice()
    {
        // A body is registered, so a wifiChange that was sent would get a 200. Its absence from
        // Requests therefore shows the manager held the password back after the trust check on the
        // self-signed certificate came out Unverified.
        _device.Bodies["PUT /api/wifiChange"] = "{}";

        Assert.Equal(DeviceTrust.Unverified, await _manager.GetDeviceTrustAsync());
        Assert.False(await _manager.PushStaWifiAsync("Mock Home", "password1"));
        Assert.DoesNotContain("PUT /api/wifiChange", _device.Requests);
    }

    [Fact]
    public async Task SessionProxy_CarriesTheAnswerAfterTheClientHasSentItsRequest()
    {
        // Port 0 lets the OS pick a free port for the fake device.
        var device = new TcpListener(IPAddress.Loopback, 0);
        device.Start();
        using var proxy = LoopbackDeviceProxy.Start((IPEndPoint)device.LocalEndpoint);
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, proxy.Port);
        var clientStream = client.GetStream();
        await clientStream.WriteAsync(Encoding.ASCII.GetBytes("ping"));
        // Half-closing the client's send side is what lets the device's ReadToEndAsync finish. The
        // test only passes if the proxy forwards that end-of-stream and still carries the reply
        // back the other way.
        client.Client.Shutdown(SocketShutdown.Send);

        // Disposing the upstream connection after the reply closes it, and the proxy must pass
        // that close on for the client's ReadToEndAsync to end.
        using (var upstream = await device.AcceptTcpClientAsync())
        {
            var deviceStream = upstream.GetStream();
            var request = await new StreamReader(deviceStream).ReadToEndAsync();
            await deviceStream.WriteAsync(Encoding.ASCII.GetBytes(request.ToUpperInvariant()));
        }
        device.Stop();

        Assert.Equal("PING", await new StreamReader(clientStream).ReadToEndAsync());
    }
}
