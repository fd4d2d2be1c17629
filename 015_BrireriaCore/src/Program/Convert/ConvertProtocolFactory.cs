/*
 * Picks the converter for a ProtocolType and gives it a PointToPointImageGenerator. The generator
 * is the default one, one built around a given capture service, or one passed in directly. Both
 * public overloads end in the internal one.
 */
using Nova.GrabText;

namespace Brireria.Core.Program.Convert;

public static class ConvertProtocolFactory
{
    public static BaseConvertProtocol CreateProtocolConvert(ProtocolType type)
    {
        return CreateProtocolConvert(type, PointToPointImageGenerator.CreateDefault());
    }

    public static BaseConvertProtocol CreateProtocolConvert(ProtocolType type, IGrabTextCaptureService grabTextCaptureService)
    {
        // A null service throws before any generator is built.
        ArgumentNullException.ThrowIfNull(grabTextCaptureService);
        return CreateProtocolConvert(type, new PointToPointImageGenerator(grabTextCaptureService));
    }

    internal static BaseConvertProtocol CreateProtocolConvert(ProtocolType type, PointToPointImageGenerator pointToPointImageGenerator)
    {
        ArgumentNullException.ThrowIfNull(pointToPointImageGenerator);
        switch (type)
        {
            case ProtocolType.Normal:
                return new ConvertNormalProtocol(pointToPointImageGenerator);
            case ProtocolType.JT:
                return new ConvertJTProtocol(pointToPointImageGenerator);

            // Any ProtocolType other than Normal and JT throws instead of returning a converter.
            default:
                throw new NotImplementedException("Protocol type not implemented");
        }
    }
}
