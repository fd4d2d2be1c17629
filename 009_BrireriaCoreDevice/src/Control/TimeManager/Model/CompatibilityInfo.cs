/*
 * Carries one compatibility flag, read from the JSON key supportLoraInfo, which stays false when
 * the key is absent.
 */
using Newtonsoft.Json;
using Brireria.Base.Uitls.Models;

namespace Brireria.Core.Device.Control.TimeManager.Model
{
    public class CompatibilityInfo 
    {
        [JsonProperty("supportLoraInfo")]
        public bool SupportLoraInfo { get; set; }
    }
}
