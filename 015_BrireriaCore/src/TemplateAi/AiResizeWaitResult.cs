/*
 * The three factories set the outcome together with either the Polotno JSON or an error message;
 * Fail substitutes "failed" for a null error, and Canceled always uses "canceled".
 */
namespace Brireria.Core.TemplateAi
{
    public sealed class AiResizeWaitResult
    {
        public AiResizeWaitOutcome Outcome { get; init; }

        public string PolotnoJsonText { get; init; }

        public string ErrorMessage { get; init; }

        public static AiResizeWaitResult Success(string polotnoJsonText) =>
            new() { Outcome = AiResizeWaitOutcome.Success, PolotnoJsonText = polotnoJsonText };

        public static AiResizeWaitResult Fail(string error) =>
            new() { Outcome = AiResizeWaitOutcome.Failed, ErrorMessage = error ?? "failed" };

        public static AiResizeWaitResult Canceled() =>
            new() { Outcome = AiResizeWaitOutcome.Canceled, ErrorMessage = "canceled" };
    }
}
