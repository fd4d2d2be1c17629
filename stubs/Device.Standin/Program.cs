// Start code of the LED controller stand-in (a device that is not rebuilt), for a run of the program against it:
// `dotnet run --project stubs/Device.Standin [sn] [--jt]` answers the program's LAN search on UDP port 16600 (any
// address, so the broadcast reaches it), serves its gateway and WebSocket on free ports of 127.0.0.1 named in
// its search reply, and prints the SN and the login password; with --jt it answers as a JT (traffic) device.
using System.Net;

namespace Device.Standin;

internal static class Program
{
    /// <summary>The port the program broadcasts its search to (DeviceListService.DefaultUdpSearchPort).</summary>
    private const int SearchPort = 16600;

    private const string JtOption = "--jt";

    private static void Main(string[] args)
    {
        var sn = args.FirstOrDefault(a => a != JtOption) ?? "STANDIN0001";
        using var device = new DeviceStandin(sn, discoveryPort: SearchPort, discoveryAddress: IPAddress.Any);
        if (args.Contains(JtOption))
        {
            device.AnswerAsJt();
        }

        Console.WriteLine($"LED controller stand-in {device.Sn}{(args.Contains(JtOption) ? " (JT device)" : "")}: search on UDP {device.DiscoveryPort}, gateway http://{DeviceStandin.IpAddress}:{device.HttpPort}/, WebSocket port {device.WebSocketPort}");
        Console.WriteLine($"Login: user {device.User}, password {device.Password}. Ctrl+C stops it.");
        Thread.Sleep(Timeout.Infinite);
    }
}
