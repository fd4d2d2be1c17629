/*
 * Waiting and active phases for the rotate and transcode preprocessing steps.
 */
namespace Brireria.Core.Program.Publish
{
    public enum PublishPreprocessPhase
    {
        WaitingRotate,
        Rotating,
        WaitingTranscode,
        Transcoding,
    }
}
