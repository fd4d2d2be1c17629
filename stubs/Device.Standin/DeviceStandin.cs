// Plain stand-in for the LED controller (a device/host that is not rebuilt): the device's HTTP gateway
// (/terminal/...), its WebSocket push and its UDP discovery reply, all on 127.0.0.1, so that device jobs
// run from tests. No firmware logic beyond keeping what was set and answering it. The real-time log start
// command (on the gateway, or the JT 0x22 datagram on its UDP port) makes it connect back to the PC's log
// server and send a few lines. A reboot (the reboot command, an installed upgrade) leaves the search unanswered
// for a while. It pushes the play event when a program it holds starts playing, takes screenshots of the asked
// size, switches the relays of its multi-function card (and keeps their labels) and its current video source. It starts
// with what a device holds (screen on, its brightness, its wired network on the address it answers on, video sources,
// time and zone, memory and disk, a multi-function card with its relays, a LoRa module with its RF settings).
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Device.Standin;

/// <summary>
/// One device. Usage: <c>using var device = new DeviceStandin("SN1");</c>, then point a DeviceModel at it:
/// IpAddress = <see cref="IpAddress"/>, TerminalEntrancePortHttps = <see cref="HttpPort"/>,
/// TerminalEntrancePortWebSocket = <see cref="WebSocketPort"/> (Token = <see cref="Token"/> to skip the login).
/// Gateway: a route table (method + path → handler, <see cref="Map"/>). A path without a route falls back to
/// the generic store: PUT/POST keep the JSON body under the path's resource name and answer it, GET answers
/// what is kept (404 when nothing), DELETE forgets it; a GET outside /terminal/ reads a device file
/// (<see cref="Files"/>). Every request but the login needs the token the login hands out (else 401).
/// Every request is kept in <see cref="Requests"/>.
/// </summary>
public sealed class DeviceStandin : IDisposable
{
    public const string IpAddress = "127.0.0.1";
    public const string VersionPath = "/terminal/core/v1/version";
    public const string FunctionConfigPath = "/terminal/core/v1/support/function/config";
    public const string UploadPath = "/terminal/tools/v1/file/uploadUseBinary";
    public const string RebootPath = "/terminal/core/v1/reboot";
    public const string ScreenShotPath = "/terminal/core/v1/screenshot";
    public const string RelayPath = "/terminal/core/v1/power/function";
    public const string SourceListPath = "/terminal/core/v1/video/source/all";
    public const string UpgradeCommandPath = "/terminal/core/v1/upgrade/local";
    private const string LoginPath = "/terminal/core/v1/login";
    private const string FontPath = "/terminal/core/v1/update/font";

    /// <summary>The login's errorCode for a wrong user or password (the code reads 10–12 as a password error).</summary>
    public const int PasswordErrorCode = 10;

    /// <summary>Path segments left out of a resource name: PUT …/server/start/reverse and GET …/server/reverse share one.</summary>
    private static readonly HashSet<string> Verbs = new(StringComparer.OrdinalIgnoreCase) { "get", "set", "modify", "start", "stop" };

    private HttpListener _listener;
    private readonly ConcurrentDictionary<string, Func<DeviceRequest, DeviceResponse>> _routes = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, string> _store = new();
    private readonly ConcurrentQueue<DeviceRequest> _requests = new();
    private readonly ConcurrentDictionary<WebSocket, SemaphoreSlim> _sockets = new();
    private readonly DiscoveryResponder _discovery;
    private readonly DevicePrograms _programs;

    /// <summary>Ports of 0 take free ones; the ports taken are in <see cref="HttpPort"/>, <see cref="WebSocketPort"/>, <see cref="DiscoveryPort"/>.
    /// The search is heard on 127.0.0.1 unless <paramref name="discoveryAddress"/> says otherwise (any address hears a broadcast).</summary>
    public DeviceStandin(string sn = "STANDIN0001", int httpPort = 0, int webSocketPort = 0, int discoveryPort = 0, IPAddress discoveryAddress = null)
    {
        Sn = sn;
        // A free port can be taken by another listener between the probe and Start: try again.
        for (var attempt = 1; ; attempt++)
        {
            HttpPort = httpPort > 0 ? httpPort : FreePort();
            WebSocketPort = webSocketPort > 0 ? webSocketPort : FreePort();
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://{IpAddress}:{HttpPort}/");
            _listener.Prefixes.Add($"http://{IpAddress}:{WebSocketPort}/");
            try
            {
                _listener.Start();
                break;
            }
            catch (HttpListenerException) when (attempt < 10)
            {
                CloseQuietly();
            }
        }
        Jt = new JtTraffic(Files, JtDirectCommand);
        _programs = new DevicePrograms(Files, PushTopic);
        _discovery = new DiscoveryResponder(discoveryAddress ?? IPAddress.Loopback, discoveryPort, SearchInfo, JtDirectCommand);

        Store(VersionPath, "{\"systemVersion\":\"V1.0.0\",\"systemVersionName\":\"standin\",\"terminalMainVersion\":\"1.0.0\",\"supportRegion\":[{\"region\":\"GLOBAL\"}]}");
        Store(FunctionConfigPath, "{\"configInfo\":{\"isSupportWebsocket\":true,\"screenPower\":true,\"tbPublicSdk\":true,\"selfCheck\":true,\"devService\":{\"isRealTimeLog\":true},"
                                  + "\"playManager\":{\"programImport\":true,\"downLoadProgramProtocol\":true,\"programCompressPartialUpdate\":true,\"playLog\":true,\"isSupportPageDuration\":true},"
                                  + "\"monitoring\":{\"historyRecord\":true},\"network\":{\"mobile\":true},\"powerManager\":{\"functionPowerConfig\":true,\"functionPower\":true},"
                                  + "\"radioFrequencyManage\":{\"isSupport\":true,\"isSupportLoraInfo\":true,\"isSupportProduct\":true}}}");
        Store("/terminal/core/v1/network/mobile", "{\"enable\":false}");
        Store(FontPath, "{\"fonts\":[],\"fontPath\":\"/sdcard/fonts\"}");
        Store(SysLogConfigPath, "{\"basePath\":\"/sdcard/log\",\"mode\":\"android\",\"level\":\"I\",\"totalLimitSize\":512,\"singleLimitSize\":64}");
        // what a device always has: its screen on at full manual brightness, its wired network (DHCP, on the address it
        // answers on), two video sources (the player playing), its clock synchronised by NTP in a time zone, its memory,
        // a multi-function card with two relays (its relay label kept on the device), and a LoRa module with its RF settings
        Store(ScreenStatusPath, "{\"status\":\"OPEN\"}");
        Store(BrightnessModePath, "{\"adjustModel\":\"MANUALLY\"}");
        Store(BrightnessPath, "{\"ratio\":100}");
        Store(EthernetPath, JsonSerializer.Serialize(new { ethernetList = new[] { new { dhcpEnabled = true, ipAddress = IpAddress, subnetMask = "255.0.0.0", defaultGateway = "", dns = Array.Empty<string>() } } }));
        Store(LoraPath, "{\"exist\":true}");
        Store(RFPath, "{\"enable\":false,\"mode\":0,\"address\":1,\"channel\":23,\"groupId\":\"\",\"retryCount\":3,\"interval\":1000,"
                      + "\"regulation\":{\"timeEnable\":true,\"brightnessEnable\":false,\"volumeEnable\":false,\"environmentalMonitoring\":false},\"syncStatus\":{}}");
        Store(SourceListPath, "{\"currentSource\":0,\"videoSourceList\":[{\"sourceNum\":0,\"isInternalSource\":true,\"name\":\"Player\"},{\"sourceNum\":1,\"isInternalSource\":false,\"name\":\"HDMI1\"}]}");
        Store(HdmiPath, "{\"videoSource\":0,\"isScale\":false}");
        Store(TimeCorrectPath, "{\"type\":\"NTP_TIMING\",\"enable\":true,\"ntp\":{\"enable\":true,\"server\":\"\",\"syncStatus\":{\"status\":1}},\"gps\":{\"enable\":false}}");
        Store(TimeZonePath, "{\"timeZone\":\"Etc/UTC\",\"gmt\":\"GMT+00:00\",\"isTimeOffsetEnable\":false,\"timeOffsetValue\":0}");
        Store(MemoryPath, "{\"totalMemory\":2147483648,\"availableMemory\":1073741824}");
        Store(PowerConfigPath, "{\"functionPower\":true,\"functionIndexControl\":true,\"relayPower\":true}");
        Store(RelayPath, "{\"funStatusInfos\":[{\"portIndex\":0,\"connectIndex\":0,\"powesrInfo\":[{\"powerIndex\":0,\"status\":0,\"type\":\"\"},{\"powerIndex\":1,\"status\":0,\"type\":\"\"}]}]}");
        Map("POST", LoginPath, Login);
        Map("PUT", "/terminal/core/v1/login/account/modify", ModifyAccount);
        Map("PUT", "/terminal/core/v1/version/userinfo/modify", r => StoreAndAnswer("/terminal/core/v1/screen/name/address", r.Body));
        Map("PUT", FontPath, UpdateFont);
        Map("PUT", UploadPath, Upload);
        Map("POST", UploadPath, Upload);
        Map("POST", DevicePrograms.PublishPath, PublishProgram);
        Map("POST", "/terminal/core/v1/traffic/tcp", Jt.Answer);
        Map("POST", "/terminal/core/v1/traffic/udp", Jt.Answer);
        Map("GET", DevicePrograms.ListPath, _programs.List);
        Map("GET", DevicePrograms.ImportPath, _programs.Import);
        Map("GET", DevicePrograms.PlayStatePath, _programs.PlayState);
        Map("GET", ProgramProtocolZipPath, PackProgramProtocol);
        Map("GET", SelfCheckReportZipPath, _ => PackSelfCheck());
        Map("GET", TimeZonePath, _ => TimeAndZone());
        Map("GET", StoragePath, _ => Storage());
        Map("PUT", DevicePrograms.PlayStartPath, r => _programs.Play(r) ?? StoreAndAnswer(r.Path, r.Body));
        Map("POST", ScreenShotPath, ScreenShot);
        Map("PUT", RelayPath + "/index", r => SetRelays(JsonNode.Parse(r.Body, Caseless)!.AsArray(), "conditions", "status", "status"));
        Map("PUT", RelayPath + "/label", r => SetRelays(JsonNode.Parse(r.Body, Caseless)!["funCardList"]!.AsArray(), "powerBeanList", "powerType", "type"));
        Map("PUT", "/terminal/core/v1/video/source/current", SwitchSource);
        foreach (var kind in new[] { "system", "running" })
        {
            Map("GET", $"/terminal/core/v1/log/{kind}/zip", _ => PackLog(kind));
            Map("GET", $"/terminal/core/v1/log/{kind}/zip/status", _ => DeviceResponse.Ok(new { result = Files.ContainsKey($"/sdcard/logs/{kind}.zip") }));
        }

        Map("POST", "/terminal/core/v1/log/alert/list", r => LogPage(AlertLogs, r));
        Map("POST", "/terminal/core/v1/log/run/list", r => LogPage(RunLogs, r));

        Map("PUT", RealTimeLogStartPath, StartRealTimeLog);
        Map("PUT", RealTimeLogStopPath, _ => StopRealTimeLog());
        Map("PUT", FourGLogPath, FourGLog);
        Map("PUT", RebootPath, _ => Reboot());
        Map("PUT", UpgradeCommandPath, InstallUpgrade);
        Map("GET", AppsPath + "installed", _ => Apps(_ => true));
        Map("GET", AppsPath + "running", _ => Apps(running => running));
        Map("PUT", AppsPath + "run", r => RunApp(r, true));
        Map("PUT", AppsPath + "stop", r => RunApp(r, false));
        Map("PUT", AppsPath + "uninstall", r => RunApp(r, null));
        Map("PUT", "/terminal/core/v1/server/stop/reverse", _ =>
        {
            Store("/terminal/core/v1/server/reverse", null);
            return DeviceResponse.Ok(new { });
        });

        _ = Task.Run(LoopAsync);
    }

    public const string RealTimeLogStartPath = "/terminal/core/v1/log/socket/start";
    public const string RealTimeLogStopPath = "/terminal/core/v1/log/socket/stop";
    public const string FourGLogPath = "/terminal/core/v1/log/fourg";
    public const string SysLogConfigPath = "/terminal/core/v1/log/system/config";
    public const string AppsPath = "/terminal/core/v1/tools/app/";
    public const string ScreenStatusPath = "/terminal/core/v1/screen/status";
    public const string HdmiPath = "/terminal/core/v1/video/hdmi";
    public const string TimeCorrectPath = "/terminal/core/v1/time/correct";
    public const string TimeZonePath = "/terminal/core/v1/time/zone";
    public const string MemoryPath = "/terminal/core/v1/memory/info";
    public const string StoragePath = "/terminal/core/v1/storage/info";
    public const string PowerConfigPath = "/terminal/core/v1/power/config";
    public const string BrightnessModePath = "/terminal/core/v1/screen/brightness/mode";
    public const string BrightnessPath = "/terminal/core/v1/screen/brightness";
    public const string EthernetPath = "/terminal/core/v1/network/ethernet";
    public const string LoraPath = "/terminal/core/v1/external/lora";
    public const string RFPath = "/terminal/core/v1/external/rf";

    private static readonly JsonNodeOptions Caseless = new() { PropertyNameCaseInsensitive = true };

    /// <summary>The size of the device's own disk; what its files take is used, the rest is free.</summary>
    public long DiskSize { get; set; } = 8L << 30;

    /// <summary>Packs the program protocol (?identifier=: the files of that program; without one, the partial-update contents).</summary>
    public const string ProgramProtocolZipPath = "/terminal/core/v1/program/protocol/zip";
    public const string SelfCheckReportZipPath = "/terminal/core/v1/selfcheck/report/zip";

    /// <summary>Where the device keeps its play logs, one file a day ("yyyy-MM-dd.log", a line for each program it starts).</summary>
    public const string PlayLogFolder = "/sdcard/nova/viplex_terminal/playlog/";

    /// <summary>Lines sent to the PC's real-time log server after the start command connects to it.</summary>
    public List<string> RealTimeLogLines { get; } = new() { "I/standin: real-time log line 1", "E/standin: real-time log line 2" };

    private TcpClient _realTimeLogClient;

    public string Sn { get; }

    /// <summary>Reboots gone through (the reboot command, an installed upgrade).</summary>
    public int Reboots => _reboots;

    private int _reboots;

    /// <summary>How long a reboot leaves the search unanswered: longer than the program waits before it takes the
    /// device for offline, so that it sees the device go and come back.</summary>
    public TimeSpan RebootTime { get; set; } = TimeSpan.FromSeconds(20);

    public int HttpPort { get; }

    public int WebSocketPort { get; }

    public int DiscoveryPort => _discovery.Port;

    public string User { get; set; } = "admin";

    public string Password { get; set; } = "123456";

    /// <summary>The token a login hands out and every other request must carry.</summary>
    public string Token { get; set; } = "standin-token";

    /// <summary>Device files by path ("/sdcard/…"): uploads land here, downloads read here.</summary>
    public ConcurrentDictionary<string, byte[]> Files { get; } = new();

    /// <summary>State behind the JT traffic frames.</summary>
    public JtTraffic Jt { get; }

    /// <summary>Alarm records the alert list answers: { currentTime "yyyy-MM-dd HH:mm:ss", type, content, alarmRecoverTime }.</summary>
    public List<JsonObject> AlertLogs { get; } = new();

    /// <summary>Run (operation) records the run list answers: { currentTime, operateCategory, operatePlatform, value, operateResult }.</summary>
    public List<JsonObject> RunLogs { get; } = new();

    /// <summary>Installed apps (package name → running): an installed app package adds one, running when the install asks.</summary>
    public ConcurrentDictionary<string, bool> InstalledApps { get; } = new();

    /// <summary>Makes the capability reply carry the traffic block, so the program takes this device for a JT (traffic) device.</summary>
    public void AnswerAsJt()
    {
        var config = JsonNode.Parse(Stored(FunctionConfigPath) ?? "{\"configInfo\":{}}")!;
        config["configInfo"]!["traffic"] = new JsonObject { ["monitoring_Control"] = true };
        Store(FunctionConfigPath, config.ToJsonString());
    }

    public IReadOnlyCollection<DeviceRequest> Requests => _requests.ToArray();

    public DeviceRequest[] RequestsTo(string path) => _requests.Where(r => r.Path == path).ToArray();

    /// <summary>Adds or replaces the handler of a method and path.</summary>
    public void Map(string method, string path, Func<DeviceRequest, DeviceResponse> handler) => _routes[method + " " + path] = handler;

    /// <summary>Keeps a JSON text as the path's resource (what a GET answers); null forgets it.</summary>
    public void Store(string path, string json)
    {
        if (json == null)
        {
            _store.TryRemove(ResourceName(path), out _);
        }
        else
        {
            _store[ResourceName(path)] = json;
        }
    }

    /// <summary>The JSON text kept for the path's resource (null when nothing).</summary>
    public string Stored(string path) => _store.TryGetValue(ResourceName(path), out var json) ? json : null;

    /// <summary>Sends { "topic": topic, "data": data } to every open WebSocket; returns how many got it.</summary>
    public int PushTopic(string topic, object data)
    {
        var message = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { topic, data }));
        var sent = 0;
        foreach (var (socket, gate) in _sockets)
        {
            gate.Wait();
            try
            {
                socket.SendAsync(message, WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
                sent++;
            }
            catch (Exception)
            {
                // the client went away
            }
            finally
            {
                gate.Release();
            }
        }

        return sent;
    }

    private static string ResourceName(string path) =>
        "/" + string.Join('/', path.Split('?')[0].Split('/', StringSplitOptions.RemoveEmptyEntries).Where(s => !Verbs.Contains(s)));

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch
            {
                return;
            }

            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        try
        {
            if (context.Request.IsWebSocketRequest)
            {
                await ServeWebSocketAsync(context).ConfigureAwait(false);
                return;
            }

            using var body = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(body).ConfigureAwait(false);
            var request = new DeviceRequest
            {
                Method = context.Request.HttpMethod,
                Path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath),
                Query = context.Request.Url.Query,
                Token = context.Request.Headers["token"] ?? "",
                Content = body.ToArray(),
            };
            _requests.Enqueue(request);

            var response = Answer(request);
            context.Response.StatusCode = response.Status;
            context.Response.ContentType = response.ContentType;
            context.Response.ContentLength64 = response.Content.Length;
            await context.Response.OutputStream.WriteAsync(response.Content).ConfigureAwait(false);
        }
        catch
        {
            // the client went away
        }
        finally
        {
            try { context.Response.Close(); } catch { }
        }
    }

    private DeviceResponse Answer(DeviceRequest request)
    {
        if (!(request.Method == "POST" && request.Path == LoginPath) && request.Token != Token)
        {
            return DeviceResponse.Json(401, new { message = "token invalid" });
        }

        if (_routes.TryGetValue(request.Method + " " + request.Path, out var handler))
        {
            return handler(request);
        }

        if (request.Method == "GET" && !request.Path.StartsWith("/terminal/", StringComparison.Ordinal))
        {
            return Files.TryGetValue(request.Path, out var file) ? DeviceResponse.File(file) : DeviceResponse.NotFound();
        }

        switch (request.Method)
        {
            case "GET":
                var json = Stored(request.Path);
                return json == null ? DeviceResponse.NotFound() : DeviceResponse.Raw(200, json);
            case "PUT":
            case "POST":
                return StoreAndAnswer(request.Path, request.Body);
            case "DELETE":
                Store(request.Path, null);
                return DeviceResponse.Raw(200, "");
            default:
                return DeviceResponse.NotFound();
        }
    }

    /// <summary>An empty body keeps what is stored (a "stop" carries none); the answer is what is kept.</summary>
    private DeviceResponse StoreAndAnswer(string path, string json)
    {
        if (!string.IsNullOrWhiteSpace(json))
        {
            Store(path, json);
        }

        return DeviceResponse.Raw(200, Stored(path));
    }

    private DeviceResponse Login(DeviceRequest request)
    {
        var body = JsonNode.Parse(request.Body);
        if ((string)body?["username"] != User || (string)body?["password"] != Password)
        {
            return DeviceResponse.Ok(new { logined = false, validition = false, errorCode = PasswordErrorCode, waitingTime = 0 });
        }

        return DeviceResponse.Ok(new { logined = true, validition = true, token = Token });
    }

    private DeviceResponse ModifyAccount(DeviceRequest request)
    {
        var body = JsonNode.Parse(request.Body);
        if ((string)body?["oldPassword"] != Password)
        {
            return DeviceResponse.Json(406, new { errorCode = PasswordErrorCode, message = "password verification failed" });
        }

        Password = (string)body["newPassword"];
        return DeviceResponse.Ok(new { });
    }

    /// <summary>{ fonts, isAdd }: adds to the device's fonts, or replaces them.</summary>
    private DeviceResponse UpdateFont(DeviceRequest request)
    {
        var stored = JsonNode.Parse(Stored(FontPath) ?? "{}")!.AsObject();
        var body = JsonNode.Parse(request.Body);
        if ((bool?)body?["isAdd"] != true || stored["fonts"] == null)
        {
            stored["fonts"] = new JsonArray();
        }

        foreach (var font in body?["fonts"]?.AsArray() ?? new JsonArray())
        {
            stored["fonts"]!.AsArray().Add(font?.DeepClone());
        }

        Store(FontPath, stored.ToJsonString());
        return DeviceResponse.Raw(200, "");
    }

    /// <summary>?targetDir=…&amp;fileName=…, the file's bytes as the body; answers { filePath }.</summary>
    private DeviceResponse Upload(DeviceRequest request)
    {
        var path = "/" + (request.QueryValue("targetDir").Trim('/') + "/" + request.QueryValue("fileName")).TrimStart('/');
        Files[path] = request.Content;
        return DeviceResponse.Ok(new { filePath = path });
    }

    /// <summary>One page of the kept records whose time lies in [startTime, endTime] (ms) and that match the filters asked:
    /// operateCategory (alarms: type), operateResult, operatePlatform (one of the list), operateAction (alarms: 2 recovered,
    /// 1 not); in time order (alarms by recovery time when alterRecoverTimeSort is sent), DESC when the sort says so:
    /// { totalCount, currentPage, totalPages, records }.</summary>
    private static DeviceResponse LogPage(List<JsonObject> logs, DeviceRequest request)
    {
        var query = JsonNode.Parse(request.Body)!;
        var start = (long?)query["startTime"] ?? long.MinValue;
        var end = (long?)query["endTime"] ?? long.MaxValue;
        var category = (int?)query["operateCategory"];
        var result = (int?)query["operateResult"];
        var platforms = query["operatePlatform"]?.AsArray().Select(p => (int?)p).ToList();
        var action = (int?)query["operateAction"];
        var byRecovery = query["alterRecoverTimeSort"] != null;
        static long Time(JsonObject log) => new DateTimeOffset(DateTime.Parse((string)log["currentTime"]!)).ToUnixTimeMilliseconds();
        static long Recovered(JsonObject log) => long.TryParse(log["alarmRecoverTime"]?.ToJsonString(), out var ms) ? ms : 0;
        var matching = logs.Where(log => Time(log) >= start && Time(log) <= end
                                         && (category == null || (int?)(log["operateCategory"] ?? log["type"]) == category)
                                         && (result == null || (int?)log["operateResult"] == result)
                                         && (platforms == null || platforms.Contains((int?)log["operatePlatform"]))
                                         && (action == null || (Recovered(log) > 0 ? 2 : 1) == action))
            .OrderBy(log => byRecovery ? Recovered(log) : Time(log)).ToList();
        if ((string)(query["alterRecoverTimeSort"] ?? query["alterTimeSort"] ?? query["timeSortOrder"]) == "DESC")
        {
            matching.Reverse();
        }

        var page = Math.Max(1, (int?)query["page"] ?? 1);
        var size = Math.Max(1, (int?)query["pageSize"] ?? 20);
        return DeviceResponse.Ok(new
        {
            totalCount = matching.Count,
            currentPage = page,
            totalPages = (matching.Count + size - 1) / size,
            records = matching.Skip((page - 1) * size).Take(size).Select(log => log.DeepClone()).ToArray(),
        });
    }

    /// <summary>
    /// Publish: { programInfo, solutionType, files: [{ type, name, md5, size }] }. The plan list (the file of
    /// type JSON) must have been uploaded, and so must every file it names (the fileName of each unit in its
    /// lists) beside it; else 406 naming the missing file (406 and 401 are the refusals whose body the program's HTTP
    /// client reads). A program that passes is kept by <see cref="DevicePrograms"/>, started, and its start logged in
    /// the day's play log.
    /// </summary>
    private DeviceResponse PublishProgram(DeviceRequest request)
    {
        var body = JsonNode.Parse(request.Body);
        var planName = (string)body?["files"]?.AsArray().FirstOrDefault(f => (string)f?["type"] == "JSON")?["name"];
        var planPath = planName == null ? null : Files.Keys.FirstOrDefault(p => p.EndsWith("/" + planName, StringComparison.Ordinal));
        var missing = planPath == null ? planName ?? "planlist" : JsonNode.Parse(Files[planPath])!.AsObject()
            .Where(list => list.Value is JsonArray).SelectMany(list => list.Value!.AsArray())
            .Select(unit => (string)unit?["fileName"]).Where(name => !string.IsNullOrEmpty(name))
            .FirstOrDefault(name => !Files.ContainsKey(planPath[..(planPath.LastIndexOf('/') + 1)] + name));
        if (missing != null)
        {
            return DeviceResponse.Json(406, new { errorCode = 1, message = "file not uploaded: " + missing });
        }

        // a program taken is started, and the start goes into the day's play log
        var response = _programs.Publish(request);
        var playLog = PlayLogFolder + DateTime.Now.ToString("yyyy-MM-dd") + ".log";
        if (response.Status == 200)
        {
            Files[playLog] = [.. Files.GetValueOrDefault(playLog, []), .. Encoding.UTF8.GetBytes($"{DateTime.Now:HH:mm:ss} {(string)body["programInfo"]?["programName"]}\n")];
        }

        return response;
    }

    /// <summary>Screenshot { width, height, suffix }: a picture of the asked size (a plain grey 24-bit bitmap) kept as
    /// a device file; answers its { path }.</summary>
    private DeviceResponse ScreenShot(DeviceRequest request)
    {
        var body = JsonNode.Parse(request.Body);
        int width = Math.Max(1, (int?)body?["width"] ?? 1), height = Math.Max(1, (int?)body?["height"] ?? 1);
        var stride = (width * 3 + 3) & ~3;
        using var image = new MemoryStream();
        using (var writer = new BinaryWriter(image, Encoding.ASCII, true))
        {
            writer.Write("BM"u8);
            foreach (var value in new[] { 54 + stride * height, 0, 54, 40, width, height })
            {
                writer.Write(value);
            }

            writer.Write((short)1);
            writer.Write((short)24);
            writer.Write(new byte[24]);
            writer.Write(Enumerable.Repeat((byte)0x80, stride * height).ToArray());
        }

        const string path = "/sdcard/screenshot/screen.bmp";
        Files[path] = image.ToArray();
        return DeviceResponse.Ok(new { path });
    }

    /// <summary>{ source }: the source list it keeps (<see cref="SourceListPath"/>) names that source as the current one, and
    /// the HDMI config (<see cref="HdmiPath"/>) takes its number (0, the player, is the internal source); 400 for a source
    /// the list does not hold.</summary>
    private DeviceResponse SwitchSource(DeviceRequest request)
    {
        var source = (int?)JsonNode.Parse(request.Body)?["source"];
        var sources = JsonNode.Parse(Stored(SourceListPath))!;
        if (sources["videoSourceList"]!.AsArray().All(s => (int?)s?["sourceNum"] != source))
        {
            return DeviceResponse.Json(400, new { errorCode = 1, message = "no such source: " + source });
        }

        sources["currentSource"] = source;
        Store(SourceListPath, sources.ToJsonString());
        var hdmi = JsonNode.Parse(Stored(HdmiPath))!;
        hdmi["videoSource"] = source;
        Store(HdmiPath, hdmi.ToJsonString());
        return StoreAndAnswer(request.Path, request.Body);
    }

    /// <summary>Relays set on the multi-function card: the cards [{ PortIndex, ConnectIndex, &lt;list&gt;: [{ PowerIndex, &lt;from&gt; }] }]
    /// (switched by index: Conditions/Status; labelled: PowerBeanList/PowerType); each relay's &lt;to&gt; (status, type) is
    /// kept in the card list the GET of <see cref="RelayPath"/> answers (funStatusInfos, powesrInfo).</summary>
    private DeviceResponse SetRelays(JsonArray sets, string listName, string from, string to)
    {
        var cards = JsonNode.Parse(Stored(RelayPath) ?? "{}", Caseless)!.AsObject();
        var list = cards["funStatusInfos"] as JsonArray ?? (JsonArray)(cards["funStatusInfos"] = new JsonArray());
        foreach (var set in sets)
        {
            var card = list.FirstOrDefault(c => (int?)c?["portIndex"] == (int?)set?["portIndex"] && (int?)c?["connectIndex"] == (int?)set?["connectIndex"]);
            if (card == null)
            {
                list.Add(card = new JsonObject { ["portIndex"] = (int?)set?["portIndex"], ["connectIndex"] = (int?)set?["connectIndex"], ["powesrInfo"] = new JsonArray() });
            }

            var relays = card["powesrInfo"]!.AsArray();
            foreach (var condition in set?[listName]?.AsArray() ?? new JsonArray())
            {
                var relay = relays.FirstOrDefault(r => (int?)r?["powerIndex"] == (int?)condition?["powerIndex"]);
                if (relay == null)
                {
                    relays.Add(relay = new JsonObject { ["powerIndex"] = (int?)condition?["powerIndex"], ["status"] = 0, ["type"] = "" });
                }

                relay[to] = condition?[from]?.DeepClone();
            }
        }

        Store(RelayPath, cards.ToJsonString());
        return DeviceResponse.Ok(new { });
    }

    /// <summary>Start log socket: connect to the PC's {ip, port} and send <see cref="RealTimeLogLines"/>, one a line;
    /// the connection stays open until the stop command.</summary>
    private DeviceResponse StartRealTimeLog(DeviceRequest request)
    {
        var body = JsonNode.Parse(request.Body);
        return StartRealTimeLog((string)body["ip"], (int)body["port"]);
    }

    /// <summary>JT commands sent straight to the UDP port: 0x22 + server IPv4 + port (little-endian) starts the
    /// log socket as above, 0x23 stops it; other datagrams are ignored.</summary>
    private void JtDirectCommand(byte[] command)
    {
        if (command.Length == 7 && command[0] == 0x22)
        {
            StartRealTimeLog(new System.Net.IPAddress(command[1..5]).ToString(), command[5] | (command[6] << 8));
        }
        else if (command.Length == 1 && command[0] == 0x23)
        {
            StopRealTimeLog();
        }
    }

    private DeviceResponse StartRealTimeLog(string ip, int port)
    {
        StopRealTimeLog();
        var client = new TcpClient();
        client.Connect(ip, port);
        var bytes = Encoding.UTF8.GetBytes(string.Concat(RealTimeLogLines.Select(line => line + "\n")));
        client.GetStream().Write(bytes, 0, bytes.Length);
        _realTimeLogClient = client;
        return DeviceResponse.Ok(new { });
    }

    private DeviceResponse StopRealTimeLog()
    {
        _realTimeLogClient?.Dispose();
        _realTimeLogClient = null;
        return DeviceResponse.Ok(new { });
    }

    /// <summary>4G log: operation 0 starts recording, 1 ends it and answers the recorded log package's path.</summary>
    private DeviceResponse FourGLog(DeviceRequest request)
    {
        var operation = (int)JsonNode.Parse(request.Body)["operation"];
        return operation == 1 ? PackLog("fourg") : DeviceResponse.Ok(new { });
    }

    private DeviceResponse Reboot()
    {
        Interlocked.Increment(ref _reboots);
        _discovery.SilentUntil = DateTime.UtcNow + RebootTime;
        return DeviceResponse.Ok(new { });
    }

    /// <summary>
    /// Upgrade command { filePath, version, isSystemPackage, packageType }: the package must have been uploaded
    /// (else 400). An app is installed as it is; a firmware package's version becomes the device's system version
    /// (a system package) or main program version, and the device reboots.
    /// </summary>
    private DeviceResponse InstallUpgrade(DeviceRequest request)
    {
        var body = JsonNode.Parse(request.Body);
        var filePath = (string)body?["filePath"];
        if (filePath == null || !Files.ContainsKey(filePath))
        {
            return DeviceResponse.Json(400, new { errorCode = 1, message = "package not uploaded: " + filePath });
        }

        if ((string)body["packageType"] == "App")
        {
            InstalledApps[Path.GetFileNameWithoutExtension(filePath)] = (bool?)body["startupAfterInstalled"] == true;
            return DeviceResponse.Ok(new { });
        }

        var version = JsonNode.Parse(Stored(VersionPath))!;
        version[(bool?)body["isSystemPackage"] == true ? "systemVersion" : "terminalMainVersion"] = (string)body["version"];
        Store(VersionPath, version.ToJsonString());
        return Reboot();
    }

    /// <summary>Packs a log archive on the "device" (the gateway requests it has taken, one a line) and answers its path.</summary>
    private DeviceResponse PackLog(string kind) => Pack(kind, new Dictionary<string, byte[]>
    {
        [kind + ".log"] = Encoding.UTF8.GetBytes(string.Concat(_requests.Select(r => $"{Sn} {r.Method} {r.Path}\n"))),
    });

    /// <summary>Packs the self-check report: what the device holds of its version, screen, video source, memory and
    /// storage, one item a line.</summary>
    private DeviceResponse PackSelfCheck() => Pack("selfcheck", new Dictionary<string, byte[]>
    {
        ["selfcheck.txt"] = Encoding.UTF8.GetBytes(string.Concat(new[] { VersionPath, ScreenStatusPath, SourceListPath, MemoryPath }
            .Select(path => $"{path} {Stored(path)}\n").Append($"{StoragePath} {Encoding.UTF8.GetString(Storage().Content)}\n"))),
    });

    /// <summary>The zone kept (<see cref="TimeZonePath"/>) with the device's clock (the machine's) as utcTimeMillis.</summary>
    private DeviceResponse TimeAndZone()
    {
        var zone = JsonNode.Parse(Stored(TimeZonePath))!;
        zone["utcTimeMillis"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return DeviceResponse.Raw(200, zone.ToJsonString());
    }

    /// <summary>{ storageInfos }: the device's own disk (LOCAL) of <see cref="DiskSize"/>, less what its files take.</summary>
    private DeviceResponse Storage() => DeviceResponse.Ok(new
    {
        storageInfos = new[] { new { name = "sdcard", type = "LOCAL", diskTotalSize = DiskSize, diskAvailableSize = DiskSize - Files.Values.Sum(f => (long)f.Length), isExtend = false } },
    });

    /// <summary>Packs the files (name → content) into /sdcard/logs/{kind}.zip on the "device" and answers its path.</summary>
    private DeviceResponse Pack(string kind, IDictionary<string, byte[]> files)
    {
        var path = $"/sdcard/logs/{kind}.zip";
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            foreach (var (name, content) in files)
            {
                using var entry = archive.CreateEntry(name).Open();
                entry.Write(content);
            }
        }

        Files[path] = zip.ToArray();
        return DeviceResponse.Ok(new { zipUrl = path });
    }

    /// <summary>The files of the program named by ?identifier= that the device holds, or without one its partial-update
    /// contents, packed; 404 when there are none.</summary>
    private DeviceResponse PackProgramProtocol(DeviceRequest request)
    {
        var identifier = request.QueryValue("identifier");
        var folder = identifier == "" ? JtTraffic.PartialUpdateFolder : DevicePrograms.ProgramsFolder + identifier + "/";
        var files = Files.Where(f => f.Key.StartsWith(folder, StringComparison.Ordinal)).ToDictionary(f => f.Key[folder.Length..], f => f.Value);
        return files.Count == 0 ? DeviceResponse.NotFound() : Pack("protocol", files);
    }

    /// <summary>{ appInfos: [{ packageName, label }] } of the installed apps whose running state passes.</summary>
    private DeviceResponse Apps(Func<bool, bool> running) => DeviceResponse.Ok(new
    {
        appInfos = InstalledApps.Where(app => running(app.Value)).OrderBy(app => app.Key)
            .Select(app => new { packageName = app.Key, label = app.Key }).ToArray(),
    });

    /// <summary>Run, stop or (null) uninstall { packageName }: 400 for an app that is not installed.</summary>
    private DeviceResponse RunApp(DeviceRequest request, bool? running)
    {
        var name = (string)JsonNode.Parse(request.Body)?["packageName"] ?? "";
        if (!InstalledApps.ContainsKey(name))
        {
            return DeviceResponse.Json(400, new { errorCode = 1, message = "app not installed: " + name });
        }

        if (running is bool run)
        {
            InstalledApps[name] = run;
        }
        else
        {
            InstalledApps.TryRemove(name, out _);
        }

        return DeviceResponse.Ok(new { });
    }

    private object SearchInfo() => new
    {
        sn = Sn,
        productName = "Standin",
        platform = "standin",
        aliasName = Sn,
        key = "",
        width = 1920,
        height = 1080,
        maxWidth = 4096,
        ftpPort = 0,
        tcpPort = 0,
        syssetFtpPort = 0,
        syssetTcpPort = 0,
        terminalEntrancePortHttps = HttpPort,
        terminalEntrancePortWebSocket = WebSocketPort,
        modelId = 0,
        privacy = false,
        ipBeans = new[] { new { ip = IpAddress, type = 0 } },
    };

    private async Task ServeWebSocketAsync(HttpListenerContext context)
    {
        var socket = (await context.AcceptWebSocketAsync(null).ConfigureAwait(false)).WebSocket;
        _sockets[socket] = new SemaphoreSlim(1);
        var buffer = new byte[4096];
        try
        {
            // read until the client closes (what it sends is not used)
            while (socket.State == WebSocketState.Open)
            {
                var received = await socket.ReceiveAsync(buffer, CancellationToken.None).ConfigureAwait(false);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            _sockets.TryRemove(socket, out _);
            socket.Dispose();
        }
    }

    /// <summary>Closing can fail when another listener took the port meanwhile; the listener is gone either way.</summary>
    private void CloseQuietly()
    {
        try
        {
            _listener.Close();
        }
        catch (HttpListenerException)
        {
        }
    }

    public void Dispose()
    {
        StopRealTimeLog();
        foreach (var socket in _sockets.Keys)
        {
            socket.Abort();
        }

        CloseQuietly();
        _discovery.Dispose();
    }
}
