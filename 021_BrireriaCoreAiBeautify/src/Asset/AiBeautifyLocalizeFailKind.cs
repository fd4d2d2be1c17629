/*
 * Kinds of localize failure; the default value 0 is Retryable.
 */
namespace Brireria.Core.AiBeautify.Asset;

public enum AiBeautifyLocalizeFailKind
{
    Retryable = 0,
    Expired = 1,
    BeautifyContentInvalid = 2,
    SourceExpired = 3,
    FontMissing = 4,
    ImageExpired = 5,
}
