/*
 * An immutable record holding five integer ratings and free text, sent to Newtonsoft.Json under
 * lowercase-first property names as the body of the post.
 */
using Newtonsoft.Json;

namespace Brireria.Core.EvaluationFeedback;

public sealed record EvaluationFeedbackModel(
    [property: JsonProperty("dimFunction")] int DimFunction,
    [property: JsonProperty("dimEasy")] int DimEasy,
    [property: JsonProperty("dimSmooth")] int DimSmooth,
    [property: JsonProperty("dimStable")] int DimStable,
    [property: JsonProperty("dimProfessional")] int DimProfessional,
    [property: JsonProperty("content")] string Content);
