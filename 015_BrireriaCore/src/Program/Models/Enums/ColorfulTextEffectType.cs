/*
 * Colorful-text effect kinds, written to JSON by member name through StringEnumConverter rather
 * than by number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brireria.Core.Program.Models.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ColorfulTextEffectType
    {
        GRADIENT_HORIZONTAL,
        GRADIENT_VERTICAL,
        GRADIENT_OBLIQUE,
        FADE_IN_FADE_OUT,
        TEXTURE,
    }
}
