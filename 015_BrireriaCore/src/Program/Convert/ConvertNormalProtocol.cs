/*
 * Normal protocol converter that adds no logic to its base class; it only chooses how the image
 * generator is supplied.
 */
using Nova.GrabText;

namespace Brireria.Core.Program.Convert;

public class ConvertNormalProtocol : BaseConvertProtocol
{
    public ConvertNormalProtocol()
    {
    }

    /// <summary>
    /// Wraps the given capture service in a new generator.
    /// </summary>
    public ConvertNormalProtocol(IGrabTextCaptureService grabTextCaptureService)
        : base(new PointToPointImageGenerator(grabTextCaptureService))
    {
    }

    internal ConvertNormalProtocol(PointToPointImageGenerator pointToPointImageGenerator)
        : base(pointToPointImageGenerator)
    {
    }
}
