// Plain stand-in for the LED controller (a device/host that is not rebuilt): the programs published to it
// (/terminal/core/v1/program/publish), listed by /terminal/core/v1/program/list, handed over by
// /terminal/core/v1/program/import and played (/terminal/core/v1/program/play/state: the one published or started
// last), all from what the publishes sent; a program it holds that starts playing (/terminal/core/v1/play/start) is
// told on the WebSocket push (av_event_play).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Device.Standin;

/// <summary>
/// A publish uploads its files into <see cref="PublishFolder"/>, then sends { programInfo, files }: the files it
/// names are kept in a folder of the program (by its uuid, which is its id), and the program is listed, newest
/// first (a program published again replaces its entry). The import answers { filePath } of the program's first
/// playlist, the one its plan list (the JSON file) names; the files it uses lie beside it.
/// </summary>
public sealed class DevicePrograms
{
    public const string PublishPath = "/terminal/core/v1/program/publish";
    public const string ListPath = "/terminal/core/v1/program/list";
    public const string ImportPath = "/terminal/core/v1/program/import";
    public const string PlayStatePath = "/terminal/core/v1/program/play/state";
    public const string PlayStartPath = "/terminal/core/v1/play/start";
    public const string PublishFolder = "/sdcard/nova/viplex_terminal/program/";
    public const string ProgramsFolder = "/sdcard/nova/viplex_terminal/programs/";

    private readonly ConcurrentDictionary<string, byte[]> _files;
    private readonly Func<string, object, int> _push;
    private readonly List<(JsonObject Info, string PlaylistPath)> _programs = new();
    private string _playing;

    internal DevicePrograms(ConcurrentDictionary<string, byte[]> files, Func<string, object, int> push) => (_files, _push) = (files, push);

    internal DeviceResponse Publish(DeviceRequest request)
    {
        var body = JsonNode.Parse(request.Body);
        var program = body?["programInfo"];
        var id = (string)program?["uuid"];
        if (string.IsNullOrEmpty(id))
        {
            return DeviceResponse.Json(400, new { message = "no programInfo" });
        }

        var folder = ProgramsFolder + id + "/";
        var files = body["files"]?.AsArray().Select(f => ((string)f["type"], (string)f["name"])).ToList() ?? new();
        foreach (var (_, name) in files)
        {
            if (_files.TryGetValue(PublishFolder + name, out var content))
            {
                _files[folder + name] = content;
            }
        }

        var plan = files.Where(f => f.Item1 == "JSON").Select(f => folder + f.Item2).FirstOrDefault();
        var playlist = plan != null && _files.TryGetValue(plan, out var planContent)
            ? (string)JsonNode.Parse(planContent)?["playlists"]?[0]?["fileName"]
            : null;
        var thumbnail = files.Where(f => f.Item1 == "THUMBNAIL").Select(f => folder + f.Item2).FirstOrDefault();
        var isSchedule = (bool?)program["isSchedule"] == true;
        var info = new JsonObject
        {
            ["id"] = id,
            ["identifier"] = id,
            ["name"] = (string)program["programName"],
            ["programType"] = isSchedule ? "schedule" : "program",
            ["thumbnailUrl"] = thumbnail,
            ["programBaseInfo"] = new JsonObject
            {
                ["uuid"] = id,
                ["width"] = (int?)program["width"] ?? 0,
                ["height"] = (int?)program["height"] ?? 0,
                ["size"] = (long?)program["size"] ?? 0,
                ["duration"] = (long?)program["duration"] ?? 0,
                ["isSchedule"] = isSchedule,
            },
        };
        lock (_programs)
        {
            _programs.RemoveAll(p => (string)p.Info["id"] == id);
            _programs.Insert(0, (info, playlist == null ? null : folder + playlist));
            _playing = id;
        }

        return DeviceResponse.Ok(new { });
    }

    /// <summary>?programType=all|program|schedule; with ?pageSize, the page ?page (from 1) of that size.</summary>
    internal DeviceResponse List(DeviceRequest request)
    {
        var type = request.QueryValue("programType");
        lock (_programs)
        {
            var infos = _programs.Select(p => p.Info).Where(i => type is "" or "all" || (string)i["programType"] == type);
            if (int.TryParse(request.QueryValue("pageSize"), out var size) && size > 0)
            {
                infos = infos.Skip((Math.Max(int.TryParse(request.QueryValue("page"), out var page) ? page : 1, 1) - 1) * size).Take(size);
            }

            return DeviceResponse.Ok(new { programInfos = new JsonArray(infos.Select(i => i.DeepClone()).ToArray()) });
        }
    }

    /// <summary>What plays: the program published or started last (statusCode 1, identifier, name); statusCode 0
    /// when none.</summary>
    internal DeviceResponse PlayState(DeviceRequest request)
    {
        lock (_programs)
        {
            var info = _programs.Select(p => p.Info).FirstOrDefault(i => (string)i["identifier"] == _playing)
                       ?? _programs.Select(p => p.Info).FirstOrDefault();
            return DeviceResponse.Ok(info == null ? new { statusCode = 0, identifier = "", name = "" }
                : new { statusCode = 1, identifier = (string)info["identifier"], name = (string)info["name"] });
        }
    }

    /// <summary>{ identifier }: a program the device holds starts playing and the play event (playType 0, start) is
    /// pushed; null for another program.</summary>
    internal DeviceResponse Play(DeviceRequest request)
    {
        var identifier = (string)JsonNode.Parse(request.Body)?["identifier"];
        JsonObject info;
        lock (_programs)
        {
            info = _programs.Select(p => p.Info).FirstOrDefault(i => (string)i["identifier"] == identifier);
            if (info != null)
            {
                _playing = identifier;
            }
        }

        if (info == null)
        {
            return null;
        }

        _push("av_event_play", new { playType = 0, id = (string)info["id"], identifier, name = (string)info["name"] });
        return DeviceResponse.Ok(new { });
    }

    /// <summary>?id=…: { filePath } of the program's playlist; 404 for a program the device does not hold.</summary>
    internal DeviceResponse Import(DeviceRequest request)
    {
        var id = request.QueryValue("id");
        lock (_programs)
        {
            var path = _programs.FirstOrDefault(p => (string)p.Info["id"] == id).PlaylistPath;
            return path == null ? DeviceResponse.NotFound() : DeviceResponse.Ok(new { filePath = path });
        }
    }
}
