// Plain stand-in for the LED controller (a device/host that is not rebuilt): the answer to the LAN search
// packet, on a UDP port of 127.0.0.1 (or of any address, to hear the program's broadcast); other datagrams on
// that port are the JT direct commands.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Device.Standin;

/// <summary>
/// Packet: 24-byte header (flag, sequence, matching code 0x8855, what, arg2, payload length, payload checksum,
/// header checksum; checksums are sums of signed bytes), then the payload. A search (what 0x81) is answered to
/// its sender with a search-info packet (what 0x01) carrying the device's JSON. Any other datagram goes to the
/// command handler.
/// </summary>
internal sealed class DiscoveryResponder : IDisposable
{
    private const int Flag = 0x4E4F5641;
    private const short MatchingCode = unchecked((short)0x8855);
    private const short SearchAll = 0x81;
    private const short SearchInfo = 0x01;
    private const int HeaderSize = 24;

    private readonly UdpClient _udp;
    private readonly Func<object> _info;
    private readonly Action<byte[]> _command;
    private volatile bool _disposed;

    public DiscoveryResponder(IPAddress address, int port, Func<object> info, Action<byte[]> command)
    {
        _udp = new UdpClient(new IPEndPoint(address, port));
        Port = ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
        _info = info;
        _command = command;
        _ = Task.Run(LoopAsync);
    }

    public int Port { get; }

    /// <summary>Until then (UTC) a search goes unanswered, as while the device reboots.</summary>
    public DateTime SilentUntil { get; set; }

    private async Task LoopAsync()
    {
        while (!_disposed)
        {
            try
            {
                var received = await _udp.ReceiveAsync().ConfigureAwait(false);
                if (IsSearch(received.Buffer) && DateTime.UtcNow >= SilentUntil)
                {
                    var reply = Packet(BitConverter.ToInt32(received.Buffer, 4), Encoding.UTF8.GetBytes(JsonSerializer.Serialize(_info())));
                    await _udp.SendAsync(reply, reply.Length, received.RemoteEndPoint).ConfigureAwait(false);
                }
                else
                {
                    _command(received.Buffer);
                }
            }
            catch
            {
                // closed, or the sender went away
            }
        }
    }

    private static bool IsSearch(byte[] packet)
    {
        if (packet.Length < HeaderSize || BitConverter.ToInt32(packet, 0) != Flag || BitConverter.ToInt16(packet, 22) != CheckSum(packet, 0, 22))
        {
            return false;
        }

        var length = BitConverter.ToInt32(packet, 16);
        return BitConverter.ToInt16(packet, 8) == MatchingCode && BitConverter.ToInt16(packet, 10) == SearchAll
            && length + HeaderSize == packet.Length && (length == 0 || BitConverter.ToInt16(packet, 20) == CheckSum(packet, HeaderSize, length));
    }

    private static byte[] Packet(int sequence, byte[] payload)
    {
        var packet = new byte[HeaderSize + payload.Length];
        BitConverter.TryWriteBytes(packet.AsSpan(0), Flag);
        BitConverter.TryWriteBytes(packet.AsSpan(4), sequence);
        BitConverter.TryWriteBytes(packet.AsSpan(8), MatchingCode);
        BitConverter.TryWriteBytes(packet.AsSpan(10), SearchInfo);
        BitConverter.TryWriteBytes(packet.AsSpan(12), 1);
        BitConverter.TryWriteBytes(packet.AsSpan(16), payload.Length);
        payload.CopyTo(packet, HeaderSize);
        BitConverter.TryWriteBytes(packet.AsSpan(20), CheckSum(packet, HeaderSize, payload.Length));
        BitConverter.TryWriteBytes(packet.AsSpan(22), CheckSum(packet, 0, 22));
        return packet;
    }

    private static short CheckSum(byte[] buffer, int offset, int count)
    {
        short sum = 0;
        for (var i = 0; i < count; i++)
        {
            sum += unchecked((sbyte)buffer[offset + i]);
        }

        return sum;
    }

    public void Dispose()
    {
        _disposed = true;
        _udp.Dispose();
    }
}
