/*
 * Three final outcomes of an AI resize wait: succeeded, failed or canceled.
 */
namespace Brireria.Core.TemplateAi
{
    public enum AiResizeWaitOutcome
    {
        Success,
        Failed,
        Canceled,
    }
}
