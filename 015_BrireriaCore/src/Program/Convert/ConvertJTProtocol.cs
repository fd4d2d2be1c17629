/*
 * Turns a playlist into JT traffic protocol text by running it through JtProgram. The text is
 * wrapped as the sole playlist unit of a Planlist.
 */
using Brireria.Base.Log;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Publish;
using Brireria.Core.Program.JtProgram;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;

namespace Brireria.Core.Program.Convert;

public class ConvertJTProtocol : BaseConvertProtocol
{
    public ConvertJTProtocol()
    {
    }

    internal ConvertJTProtocol(PointToPointImageGenerator pointToPointImageGenerator) : base(pointToPointImageGenerator)
    {
    }

    public override Planlist? ToJson(PlayListData PlayListModel, DeviceModel? deviceModel, ref List<DesUnit> mediaList,
        InterruptData? insetData = null,
        List<brireria.Core.Device.Model.Publish.FileInfo>? pageThumbnailList = null, bool isExport = false, bool isLower = false, bool isUDiskPlay = false,
        bool isPreview = false)
    {
        NLogHelper.LogInfo("Enter ConvertJTProtocol ToJson");
        var result = new Planlist();
        // The program canvas size comes from the playlist's width and height, cast to int.
        var jtProgram = new JtProgram.JtProgram((int)PlayListModel.Width, (int)PlayListModel.Height);
        var jtRet = jtProgram.ToTrafficModel(PlayListModel);
        // Any code other than SUCCESS stops the conversion: the error is logged and the caller
        // gets null instead of a Planlist.
        if (jtRet != JtTranslatorCode.SUCCESS)
        {
            NLogHelper.LogError($"JtProgram.ToTrafficModel error:{jtRet}");
            return null;
        }

        // The whole program becomes one DesUnit whose Protocol holds the text from
        // ToTrafficProtocol, produced only after ToTrafficModel succeeded above.
        List<DesUnit> desUnits = new List<DesUnit>
        {
            new DesUnit() { Protocol = jtProgram.ToTrafficProtocol() }
        };
        result.Playlists = desUnits;

        return result;
    }

    public override void ToObj(string Json)
    {
        NLogHelper.LogInfo("Enter ConvertJTProtocol ToObj");
    }
}
