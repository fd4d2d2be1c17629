using System.Collections.Generic;
using Newtonsoft.Json;

namespace Brireria.UI.Program.Models;

/// <summary>
/// Maps JSON shaped as {"info":[{"key":…,"errorDescription":…}]}. The members are required, so code
/// that constructs it must set them.
/// </summary>
public class QtStringDictionary
{
    [JsonProperty("info")]
    public required List<InfoItem> Info { get; set; }
}

public class InfoItem
{
    [JsonProperty("key")]
    public required PreviewLanguageKey Key { get; set; }
    
    [JsonProperty("errorDescription")]
    public required string ErrorDescription { get; set; }
}
