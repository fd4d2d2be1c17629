// Stand-in for the cloud platform (a host that is not rebuilt): the routes of the program's cloud
// jobs (OTA node, node list, sign-in, user, token refresh, credits, watermark, AIGC queue, desktop update
// check and the release it offers, device upgrade package lookup and the packages it offers, creator-hub templates, their JSON files and covers,
// AI resize submit/SSE/status/delete; AI beautify in CloudPlatformStandin.AiBeautify.cs), answering from what was sent and from the state a
// test set or its catalogue holds (LoadCatalogue). Sign-in is a plain comparison
// with the account the test configured; there is no licence, purchase or expiry check.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudPlatform.Standin;

public sealed partial class CloudPlatformStandin
{
    public const string NodesPath = "api_host/nodes.json";
    /// <summary>The OTA address the program's start reads its node from (MainWindowViewModel.GetNode).</summary>
    public const string OtaPath = "api_host/ota.json";
    public const string LoginPath = "v1/web-backend-service/authenticate/password/puzzle";
    private const string Service = "v1/web-backend-service/";

    /// <summary>Paths on the {host}/apis route answered without a matching authorization header.</summary>
    public HashSet<string> OpenPaths { get; } = new(StringComparer.OrdinalIgnoreCase) { LoginPath };

    /// <summary>Node list address ({BaseUrl}api_host/nodes.json); its one node points back here.</summary>
    public string NodesUrl => BaseUrl + NodesPath;

    public string NodeKey { get; set; } = "cn";

    /// <summary>The account sign-in compares against; null refuses every sign-in.</summary>
    public CloudAccount Account { get; set; }

    public int Credits { get; set; }

    /// <summary>Amounts of the credit history, newest first; the detail route pages them by top/skip.</summary>
    public List<int> CreditHistory { get; } = new();

    public bool WatermarkEnable { get; set; }

    public int WatermarkPosition { get; set; }

    public bool HasQueuedTask { get; set; }

    /// <summary>The release the update check offers to any caller with a lower versionCode; null offers none.</summary>
    public CloudRelease Release { get; set; }

    /// <summary>
    /// Offers a file as the newer release (its version code also names the version) and serves it, as it is, under
    /// downloads/ at the release's url.
    /// </summary>
    public void OfferRelease(string file, string versionCode)
    {
        var (url, bytes) = Serve("downloads/", file);
        Release = new CloudRelease
        {
            Version = versionCode, VersionCode = versionCode, Url = url,
            Md5 = Convert.ToHexStringLower(MD5.HashData(bytes)), Size = bytes.Length.ToString(), PackageName = Path.GetFileName(file),
        };
    }

    /// <summary>
    /// Offers a file as a device package of that version ("3": a system package), and serves it, as it is, under
    /// packages/ at the package's url.
    /// </summary>
    public void OfferDevicePackage(string file, string version, string upgradePackageType, string description)
    {
        var (url, bytes) = Serve("packages/", file);
        DevicePackages.Add(new CloudDevicePackage
        {
            Version = version, Size = bytes.Length, UpgradePackageType = upgradePackageType, Url = url,
            Md5 = Convert.ToHexStringLower(MD5.HashData(bytes)), DescriptionZh = description,
        });
    }

    /// <summary>
    /// Takes the catalogue a folder holds (what Program.cs serves): catalogue.json lists the templates (id, name, width,
    /// height, orientation; their polotno JSON in templates/{id}.json, their covers in covers/{id}.png), the beautify
    /// styles (id, type, names) and the device packages (file, version, upgradePackageType, description).
    /// </summary>
    public void LoadCatalogue(string folder)
    {
        var catalogue = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "catalogue.json")))!;
        foreach (var t in catalogue["templates"]!.AsArray())
        {
            var id = (string)t!["id"];
            Templates.Add(new CloudTemplate
            {
                Id = id, Name = (string)t["name"], Width = (int)t["width"], Height = (int)t["height"], Orientation = (string)t["orientation"],
                PolotnoJson = File.ReadAllText(Path.Combine(folder, "templates", id + ".json")),
                Cover = File.ReadAllBytes(Path.Combine(folder, "covers", id + ".png")),
            });
        }

        BeautifyStyles.AddRange(catalogue["beautifyStyles"]!.Deserialize<List<CloudBeautifyStyle>>(new JsonSerializerOptions(JsonSerializerDefaults.Web))!);
        foreach (var p in catalogue["devicePackages"]!.AsArray())
        {
            OfferDevicePackage(Path.Combine(folder, (string)p!["file"]), (string)p["version"], (string)p["upgradePackageType"], (string)p["description"]);
        }
    }

    /// <summary>Serves a file's bytes as they are under the folder; its url and bytes.</summary>
    private (string Url, byte[] Bytes) Serve(string folder, string file)
    {
        var bytes = File.ReadAllBytes(file);
        var name = Path.GetFileName(file);
        Map("GET", folder + name, _ => new CloudResponse { Bytes = bytes, ContentType = "application/octet-stream" });
        return (BaseUrl + folder + Uri.EscapeDataString(name), bytes);
    }

    /// <summary>Device packages the upgrade lookup offers: the first for the device's product whose version is above the
    /// device's (its system version for a system package, else its main version); a device none is above gets none.</summary>
    public List<CloudDevicePackage> DevicePackages { get; } = new();

    /// <summary>The creator-hub templates the list, detail, similar and file routes serve.</summary>
    public List<CloudTemplate> Templates { get; } = new();

    /// <summary>AI resize tasks by id: the polotno JSON sent, resized to the target size.</summary>
    public Dictionary<long, string> ResizeResults { get; } = new();

    private int _tokenCount;
    private readonly object _tokenGate = new();
    private string _previousAccessToken;
    private long _resizeCount;

    private void MapServices()
    {
        Map("GET", NodesPath, _ =>
        {
            var node = new { key = NodeKey, node = "127.0.0.1", platformHost = BaseUrl };
            return CloudResponse.Ok(new { calranoConfig = new { zhAddress = new[] { node }, enAddress = new[] { node } } });
        });

        // Every address of the node is this stand-in's own (the object store under oss/).
        Map("GET", OtaPath, _ => CloudResponse.Ok(new
        {
            statusCode = 10000,
            data = new { calrano = new { domain = BaseUrl, manager = BaseUrl, oss = BaseUrl + "oss", key = NodeKey } },
        }));

        Map("POST", LoginPath, r =>
        {
            var body = Parse(r.Body);
            return Account != null && Read(body, "username") == Account.Username && Read(body, "password") == Account.Password
                ? CloudResponse.Ok(new
                {
                    code = "0",
                    token = new { accessToken = AccessToken, expiresIn = 86400 },
                    userId = Account.UserId,
                    username = Account.Username,
                    name = Account.Name,
                    authList = Account.AuthList,
                })
                : CloudResponse.Ok(new { code = "1001002", message = "wrong username or password" });
        });

        Map("GET", Service + "account/token", _ => CloudResponse.Ok(new
        {
            userId = Account?.UserId,
            username = Account?.Username,
            name = Account?.Name,
            authList = Account?.AuthList,
        }));

        // The token sent was checked above; a new one replaces it, and the old one stays valid until
        // the new one is first used.
        Map("POST", Service + "authorize/refresh", _ =>
        {
            lock (_tokenGate)
            {
                _previousAccessToken = AccessToken;
                AccessToken = "standin-access-token-" + Interlocked.Increment(ref _tokenCount);
                return CloudResponse.Ok(new { accessToken = AccessToken, expiresIn = 86400 });
            }
        });

        Map("GET", Service + "aigc/credit/balance", _ => CloudResponse.Ok(new { balance = Credits }));

        Map("GET", Service + "aigc/credit/detail", r =>
        {
            var top = int.Parse(r.Query.GetValueOrDefault("top", "20"));
            var skip = int.Parse(r.Query.GetValueOrDefault("skip", "0"));
            var items = CreditHistory.Select((amount, i) => new { id = i + 1, amount }).Skip(skip).Take(top);
            return CloudResponse.Ok(new { total = CreditHistory.Count, items });
        });

        Map("GET", Service + "aigc/watermark", _ => CloudResponse.Ok(new { enable = WatermarkEnable, watermarkPosition = WatermarkPosition }));
        Map("PUT", Service + "aigc/watermark", r =>
        {
            var body = Parse(r.Body);
            WatermarkEnable = body.GetProperty("enable").GetBoolean();
            WatermarkPosition = body.GetProperty("watermarkPosition").GetInt32();
            return CloudResponse.Ok(new { });
        });

        Map("GET", Service + "aigc/queue-status", _ => CloudResponse.Ok(new { hasQueuedTask = HasQueuedTask }));
        Map("POST", Service + "aigc/cancel", _ =>
        {
            HasQueuedTask = false;
            return CloudResponse.Ok(new { code = "0" });
        });

        Map("GET", Service + "desktop/check", r =>
        {
            var sent = r.Query.GetValueOrDefault("versionCode", "");
            return Release != null && long.Parse(Release.VersionCode) > long.Parse(sent)
                ? CloudResponse.Ok(new
                {
                    version = Release.Version,
                    versionCode = Release.VersionCode,
                    url = Release.Url,
                    md5 = Release.Md5,
                    size = Release.Size,
                    versionDesc = Release.VersionDesc,
                    packageName = Release.PackageName,
                })
                : CloudResponse.Ok(new { version = "", versionCode = sent, url = "" });
        });

        Map("GET", Service + "device/upgrade/package", r =>
            DevicePackages.FirstOrDefault(p => IsAbove(p.Version, r.Query.GetValueOrDefault(p.UpgradePackageType == "3" ? "systemVersion" : "mainVersion"))) is { } p
                ? CloudResponse.Ok(new
                {
                    version = p.Version,
                    size = p.Size,
                    upgradePackageType = p.UpgradePackageType,
                    url = p.Url,
                    checksum = new { md5 = p.Md5 },
                    versionDescription = new { zh = p.DescriptionZh },
                })
                : CloudResponse.Ok(new { version = "", url = "" }));

        MapTemplatesAndResize();
        MapAiBeautify();
    }

    /// <summary>A version above another ("V1.1.0" above "1.0.0"); any version is above an unknown one.</summary>
    private static bool IsAbove(string version, string other) =>
        !Version.TryParse(other?.TrimStart('V', 'v'), out var current) || (Version.TryParse(version.TrimStart('V', 'v'), out var offered) && offered > current);

    /// <summary>
    /// The progress stream of a task held (its id the path segment before the last): one stage_start a cloud step,
    /// then done, or error with the code the task ends with; 404 for an id no task has.
    /// </summary>
    private static CloudResponse StepStream(CloudRequest request, Func<long, (bool Held, int? ErrorCode)> task, params string[] steps)
    {
        var segments = request.Path.Split('/');
        var (held, errorCode) = long.TryParse(segments[^2], out var id) ? task(id) : (false, null);
        return !held
            ? CloudResponse.Json(404, new { message = "no such task" })
            : new CloudResponse
            {
                ContentType = "text/event-stream",
                Body = string.Concat(steps.Select(step => "event: stage_start\ndata: {\"stepName\":\"" + step + "\"}\n\n"))
                       + (errorCode is int code ? "event: error\ndata: {\"errorCode\":" + code + "}\n\n" : "event: done\ndata: {}\n\n"),
            };
    }

    private void MapTemplatesAndResize()
    {
        object Card(CloudTemplate t) => new { id = t.Id, name = t.Name, width = t.Width, height = t.Height, coverUrl = BaseUrl + "covers/" + t.Id + ".png" };

        CloudResponse Page(CloudRequest r, IEnumerable<CloudTemplate> source)
        {
            var orientation = r.Query.GetValueOrDefault("orientation", "");
            var matching = source.Where(t => orientation == "" || t.Orientation == orientation).ToList();
            var page = int.Parse(r.Query.GetValueOrDefault("page", "1"));
            var pageSize = int.Parse(r.Query.GetValueOrDefault("pageSize", "20"));
            return CloudResponse.Ok(new { total = matching.Count, list = matching.Skip((page - 1) * pageSize).Take(pageSize).Select(Card) });
        }

        Map("GET", Service + "creatorhub/templates", r => Page(r, Templates));
        Map("GET", Service + "creatorhub/templates/*", r =>
        {
            var template = Templates.FirstOrDefault(t => r.Path.EndsWith("/" + t.Id));
            return template == null
                ? CloudResponse.Json(404, new { message = "not found" })
                : CloudResponse.Ok(new
                {
                    value = new
                    {
                        id = template.Id, name = template.Name, width = template.Width, height = template.Height,
                        templateFiles = new Dictionary<string, string> { ["zh-cn"] = BaseUrl + "templates/" + template.Id + ".json" },
                    },
                });
        });
        Map("GET", Service + "creatorhub/recommend/*", r => Page(r, Templates.Where(t => !r.Path.EndsWith("/" + t.Id))));
        Map("GET", "covers/*", r =>
        {
            var template = Templates.FirstOrDefault(t => r.Path == "covers/" + t.Id + ".png" && t.Cover != null);
            return template == null ? CloudResponse.Json(404, new { message = "not found" }) : new CloudResponse { Bytes = template.Cover, ContentType = "image/png" };
        });
        Map("GET", "templates/*", r =>
        {
            var template = Templates.FirstOrDefault(t => r.Path == "templates/" + t.Id + ".json");
            return template == null ? CloudResponse.Json(404, new { message = "not found" }) : new CloudResponse { Body = template.PolotnoJson };
        });

        Map("POST", Service + "aigc/resize", r =>
        {
            var body = Parse(r.Body);
            var result = JsonNode.Parse(Read(body, "polotnoJsonText"))!;
            result["width"] = body.GetProperty("targetWidth").GetInt32();
            result["height"] = body.GetProperty("targetHeight").GetInt32();
            var id = Interlocked.Increment(ref _resizeCount);
            lock (ResizeResults)
            {
                ResizeResults[id] = result.ToJsonString();
            }

            return CloudResponse.Ok(new { id });
        });

        // The progress stream of a resize task held (the result comes from the status route).
        Map("GET", Service + "aigc/resize/*", r => StepStream(r, id =>
        {
            lock (ResizeResults)
            {
                return (ResizeResults.ContainsKey(id), null);
            }
        }, "renderSource", "qwenResize", "reverseToPolotno", "validation"));

        Map("GET", Service + "aigc/history/status", r =>
        {
            var id = long.Parse(r.Query.GetValueOrDefault("ids", "0"));
            string result;
            lock (ResizeResults)
            {
                ResizeResults.TryGetValue(id, out result);
            }

            var item = result == null ? BeautifyHistoryItem(id) : new { id, status = 5, resultData = result };
            return CloudResponse.Ok(new { data = new { value = new[] { item } } });
        });

        Map("DELETE", Service + "aigc/history/*", r =>
        {
            lock (ResizeResults)
            {
                ResizeResults.Remove(long.Parse(r.Path[(r.Path.LastIndexOf('/') + 1)..]));
            }

            lock (BeautifyResults)
            {
                BeautifyResults.Remove(long.Parse(r.Path[(r.Path.LastIndexOf('/') + 1)..]));
            }

            return CloudResponse.Ok(new { });
        });
    }

    private static JsonElement Parse(string body) => JsonDocument.Parse(string.IsNullOrEmpty(body) ? "{}" : body).RootElement;

    private static string Read(JsonElement body, string name) => body.TryGetProperty(name, out var value) ? value.GetString() : null;
}

/// <summary>The test account the stand-in's sign-in compares with.</summary>
public sealed class CloudAccount
{
    public string Username { get; init; } = "";

    public string Password { get; init; } = "";

    public string UserId { get; init; } = "1";

    public string Name { get; init; } = "";

    public string[] AuthList { get; init; } = Array.Empty<string>();
}

/// <summary>A creator-hub template: its card and the polotno JSON its file holds.</summary>
public sealed class CloudTemplate
{
    public string Id { get; init; } = "";

    public string Name { get; init; } = "";

    public int Width { get; init; }

    public int Height { get; init; }

    /// <summary>landscape, portrait or square, as the list query filters.</summary>
    public string Orientation { get; init; } = "landscape";

    public string PolotnoJson { get; init; } = "{}";

    /// <summary>The PNG its card's cover url (covers/{id}.png) serves; none when null.</summary>
    public byte[] Cover { get; init; }
}

/// <summary>The release the desktop update check offers.</summary>
public sealed class CloudRelease
{
    public string Version { get; init; } = "";

    public string VersionCode { get; init; } = "0";

    public string Url { get; init; } = "";

    public string Md5 { get; init; } = "";

    public string Size { get; init; } = "";

    public string VersionDesc { get; init; } = "";

    public string PackageName { get; init; } = "";
}

/// <summary>A firmware package the device upgrade lookup offers ("3" = system package).</summary>
public sealed class CloudDevicePackage
{
    public string Version { get; init; } = "";

    public int Size { get; init; }

    public string UpgradePackageType { get; init; } = "";

    public string Url { get; init; } = "";

    public string Md5 { get; init; } = "";

    public string DescriptionZh { get; init; } = "";
}
