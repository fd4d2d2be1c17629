// Stand-in for the cloud platform (a host that is not rebuilt): the AI beautify routes (submit, styles,
// progress SSE of a task held) and a plain object store for the OSS upload; the task's result comes from the shared
// history status route. The "render" lays the submitted polotno elements out as HTML, one element each.
using System.Net;
using System.Text.Json;

namespace CloudPlatform.Standin;

public sealed partial class CloudPlatformStandin
{
    /// <summary>AI beautify tasks by id: the resultData the history status route hands back.</summary>
    public Dictionary<long, string> BeautifyResults { get; } = new();

    /// <summary>When set, beautify tasks end failed (status 6) with this code.</summary>
    public int? BeautifyErrorCode { get; set; }

    /// <summary>The style / composition list the styles route serves.</summary>
    public List<CloudBeautifyStyle> BeautifyStyles { get; } = new();

    /// <summary>Objects put on {BaseUrl}oss/{name} (what CommonUrl.OssUrl points at), by name.</summary>
    public Dictionary<string, string> OssObjects { get; } = new();

    private void MapAiBeautify()
    {
        Map("POST", Service + "aigc/beautify", r =>
        {
            var polotno = JsonDocument.Parse(Read(Parse(r.Body), "polotnoJsonText")).RootElement;
            var id = Interlocked.Increment(ref _resizeCount);
            lock (BeautifyResults)
            {
                BeautifyResults[id] = Render(polotno);
            }

            return CloudResponse.Ok(new { data = new { id, status = 1 } });
        });

        Map("GET", Service + "aigc/beautify/styles", _ => CloudResponse.Ok(new
        {
            data = BeautifyStyles.Select(s => new { id = s.Id, type = s.Type, icon = s.Icon, names = s.Names }),
        }));

        Map("GET", Service + "aigc/beautify/*", r => StepStream(r, id =>
        {
            lock (BeautifyResults)
            {
                return (BeautifyResults.ContainsKey(id), BeautifyErrorCode);
            }
        }, "htmlGeneration", "imageFilling", "manifestExtract", "ossUpload"));

        Map("PUT", "oss/*", r =>
        {
            lock (OssObjects)
            {
                OssObjects[r.Path[4..]] = r.Body;
            }

            return CloudResponse.Ok(new { });
        });
        Map("GET", "oss/*", r =>
        {
            lock (OssObjects)
            {
                return OssObjects.TryGetValue(r.Path[4..], out var body)
                    ? new CloudResponse { Body = body, ContentType = "application/octet-stream" }
                    : CloudResponse.Json(404, new { message = "not found" });
            }
        });
    }

    /// <summary>The history item of a beautify task: done with its result, failed with the set code, or 404.</summary>
    private object BeautifyHistoryItem(long id)
    {
        string result;
        lock (BeautifyResults)
        {
            BeautifyResults.TryGetValue(id, out result);
        }

        return result == null ? new { id, status = 6, errorCode = 404 }
            : BeautifyErrorCode is int code ? new { id, status = 6, errorCode = code }
            : new { id, status = 5, resultData = result };
    }

    private static string Render(JsonElement polotno)
    {
        var html = "<html><body><div data-canvas-w=\"" + polotno.GetProperty("width") + "\" data-canvas-h=\"" + polotno.GetProperty("height") + "\">";
        var layers = new List<object>();
        foreach (var e in polotno.GetProperty("pages")[0].GetProperty("children").EnumerateArray())
        {
            var style = $"left:{e.GetProperty("x")}px;top:{e.GetProperty("y")}px;width:{e.GetProperty("width")}px;height:{e.GetProperty("height")}px";
            var eid = e.GetProperty("id").GetString();
            if (e.GetProperty("type").GetString() == "image")
            {
                html += $"<img data-eid=\"{eid}\" src=\"{e.GetProperty("src").GetString()}\" style=\"{style}\">";
                layers.Add(new { type = "image", src = e.GetProperty("src").GetString() });
            }
            else
            {
                html += $"<p data-eid=\"{eid}\" style=\"{style};font-size:{e.GetProperty("fontSize")}px\">{WebUtility.HtmlEncode(e.GetProperty("text").GetString())}</p>";
            }
        }

        return JsonSerializer.Serialize(new
        {
            output = new
            {
                renderHtml = html + "</div></body></html>",
                manifest = new { fonts = Array.Empty<object>(), layers, canvas = new { width = polotno.GetProperty("width").GetInt32(), height = polotno.GetProperty("height").GetInt32() } },
            },
        });
    }
}

/// <summary>A beautify style or composition the styles route lists.</summary>
public sealed class CloudBeautifyStyle
{
    public string Id { get; init; } = "";

    /// <summary>"style" or "composition".</summary>
    public string Type { get; init; } = "style";

    public string Icon { get; init; } = "";

    /// <summary>Display names by language tag (e.g. "zh-cn", "en-us").</summary>
    public Dictionary<string, string> Names { get; init; } = new();
}
