/*
 * Callback signature that receives a progress report during publish preprocessing.
 */
namespace Brireria.Core.Program.Publish
{
    public delegate void PublishPreprocessCallback(PublishPreprocessProgress progress);
}
