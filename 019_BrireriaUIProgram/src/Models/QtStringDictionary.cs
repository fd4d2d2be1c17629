using System.Collections.Generic;
using Newtonsoft.Json;

namespace Brireria.UI.Program.Models;

/// <summary>
/// Maps JSON shaped as {"info":[{"key":…,"errorDescription":…}]}. The item members are required, so
/// code that constructs an item must set them.
/// </summary>
public class QtStringDictionary
{
    [JsonProperty("info")]
    public List<InfoItem> Info { get; set; }
}

public class InfoItem
{
    [JsonProperty("key")]
    public required PreviewLanguageKey Key { get; set; }
    
    [JsonProperty("errorDescription")]
    public required string ErrorDescription { get; set; }
}
