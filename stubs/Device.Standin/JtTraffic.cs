// Plain stand-in for the LED controller (a device/host that is not rebuilt): the JT traffic frames the
// gateway passes on (/terminal/core/v1/traffic/tcp and /udp), answered from kept state.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Device.Standin;

/// <summary>
/// Body { "trafficData": base64 frame }; the answer is { "trafficData": base64 reply }. A reply starts with the
/// request code + 1 and 01 (accepted), except where the device answers otherwise: E5 and the reads E6, D3 and
/// EF echo their code. A set frame keeps its bytes in <see cref="Settings"/> and the matching read answers them.
/// The log socket frames (22, 23) go to the device as the same datagrams on its UDP port would; a frame of
/// another code is refused (code + 1, 00).
/// </summary>
public sealed class JtTraffic
{
    /// <summary>Where partial-update contents lie on the device (frame 88 writes, 0xB8 lists, a download reads).</summary>
    public const string PartialUpdateFolder = "/sdcard/nova/viplex_terminal/updateProgram/";

    private readonly ConcurrentDictionary<string, byte[]> _files;
    private readonly Action<byte[]> _logSocketCommand;
    private string _playlistName = "";

    internal JtTraffic(ConcurrentDictionary<string, byte[]> files, Action<byte[]> logSocketCommand) => (_files, _logSocketCommand) = (files, logSocketCommand);

    /// <summary>
    /// Settings by the code of the frame that reads them: E6 text box (3 bytes, set by E5), D3 virtual connection
    /// (4, set by F3), 06 protocol (1, set by 04), EF encryption level (1, set by 70), 02 public SDK (7, set by 00).
    /// </summary>
    public ConcurrentDictionary<byte, byte[]> Settings { get; } = new()
    {
        [0xE6] = new byte[3], [0xD3] = new byte[4], [0x06] = new byte[1], [0xEF] = new byte[1], [0x02] = new byte[7],
    };

    /// <summary>Playlist contents by file name ("play007.lst"): frame 11 names one, F8 sends its content, AD removes it.</summary>
    public ConcurrentDictionary<string, string> Playlists { get; } = new();

    /// <summary>The playlist id playing (set by frame 1B).</summary>
    public byte PlayingId { get; set; }

    internal DeviceResponse Answer(DeviceRequest request)
    {
        var data = (string)JsonNode.Parse(request.Body)?["trafficData"];
        if (string.IsNullOrEmpty(data))
        {
            return DeviceResponse.Json(400, new { message = "no trafficData" });
        }

        return DeviceResponse.Ok(new { trafficData = Reply(Convert.FromBase64String(data)) });
    }

    private byte[] Reply(byte[] frame)
    {
        var code = frame[0];
        var rest = frame[1..];
        switch (code)
        {
            case 0xE6:
            case 0xD3:
                return [code, .. Settings[code]];
            case 0xEF:
                return [0xEF, 0x0C, 0x01, .. Settings[0xEF]];
            case 0x06:
            case 0x02:
                return [(byte)(code + 1), .. Settings[code]];
            case 0xE5:
                Settings[0xE6] = rest;
                return [0xE5, 0x01];
            case 0xF3:
                Settings[0xD3] = rest;
                break;
            case 0x04:
                Settings[0x06] = rest;
                break;
            case 0x70:
                Settings[0xEF] = [frame[1]];
                break;
            case 0x00:
                Settings[0x02] = rest;
                break;
            case 0xB8:
                var names = _files.Keys.Where(p => p.StartsWith(PartialUpdateFolder, StringComparison.Ordinal))
                    .Select(p => p[PartialUpdateFolder.Length..]).Order(StringComparer.Ordinal);
                return [0xB9, .. Encoding.UTF8.GetBytes(JsonSerializer.Serialize(names))];
            case 0x88:
                // operation (01 send, 02 remove), index, content
                if (frame[1] == 0x01)
                {
                    _files[PartialUpdateFolder + frame[2]] = frame[3..];
                }
                else
                {
                    _files.TryRemove(PartialUpdateFolder + frame[2], out _);
                }
                break;
            case 0x11:
                _playlistName = Encoding.UTF8.GetString(frame, 3, frame.Length - 3);
                break;
            case 0xF8:
                Playlists[_playlistName] = Encoding.UTF8.GetString(frame, 3, frame.Length - 3);
                break;
            case 0x1B:
                PlayingId = frame[1];
                break;
            case 0xAD:
                Playlists.TryRemove($"play{frame[1]:000}.lst", out _);
                break;
            case 0x3A:
                return [0x3B, PlayingId, .. Encoding.UTF8.GetBytes(Playing())];
            case 0x2D:
                return [0x2E, 0x01, 0x00, PlayingId, .. Encoding.UTF8.GetBytes(Playing())];
            case 0x22:
            case 0x23:
                _logSocketCommand(frame);
                break;
            default:
                return [(byte)(code + 1), 0x00];
        }

        return [(byte)(code + 1), 0x01];
    }

    private string Playing() => Playlists.TryGetValue($"play{PlayingId:000}.lst", out var content) ? content : "";
}
