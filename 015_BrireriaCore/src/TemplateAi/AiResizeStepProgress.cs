/*
 * Progress report pairing a UI step index with a short message.
 */
namespace Brireria.Core.TemplateAi
{
    public readonly record struct AiResizeStepProgress(int StepIndex, string Message);
}
