/*
 * Writes a Planlist to disk as one file per protocol unit plus a planlist.json index serialized
 * from the Planlist itself. The publish method puts everything in a folder named from Sn and a
 * timestamp-plus-random string, resolved through CommonFolderHelper. The export method writes
 * straight into the caller's directory. Both write the five unit collections in the same order,
 * write the index last and return its path.
 */
using Config;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;
using System.Security.Cryptography;

namespace Brireria.Core.Program.Convert;

public class ConvertToJsonFile
{
    /// <summary>
    /// 生成到公共播单 JSON 目录。
    /// </summary>
    public string? Sn { get; set; }

    /// <summary>
    /// Fixed name of the index file that both methods write after all unit files.
    /// </summary>
    private const string PlanListFileName = "planlist.json";

    /// <summary>
    /// Reads four random bytes as an int, takes it modulo the range width and shifts by minValue.
    /// For (1, 1000) the width is 999, so the remainder lies in -998..998, its absolute value in
    /// 0..998, and the result in 1..999. A raw value of -5 gives 5 + 1 = 6; maxValue itself is
    /// never returned.
    /// </summary>
    private int GetCryptographicallySecureRandomInt(int minValue, int maxValue)
    {
        byte[] bytes = new byte[4];
        RandomNumberGenerator.Fill(bytes);
        return Math.Abs(BitConverter.ToInt32(bytes, 0) % (maxValue - minValue)) + minValue;
    }

    public string? WriteConvertProtocolToFile(Planlist PlanlistData)
    {
        //生产随机数
        int Number = GetCryptographicallySecureRandomInt(1, 1000);
        // Year, month, day, hour, minute and second are joined without padding or separators, then
        // the random number is appended.
        string guid = $"{DateTime.Now.Year}{DateTime.Now.Month}{DateTime.Now.Day}{DateTime.Now.Hour}" +
                      $"{DateTime.Now.Minute}{DateTime.Now.Second}{Number}";
        // A null Sn gives an empty first segment, so the folder is just the generated name.
        var fileDir = Path.Combine(Sn ?? "", guid);
        //写入数据
        foreach (var DescUnit in PlanlistData.ScheduleConstraints)
        {
            // Each unit's FileName is resolved against that folder, and its Protocol text becomes
            // the file body.
            FileManager.WriteToFile(
                CommonFolderHelper.GetPublishPath(DescUnit.FileName, fileDir),
                DescUnit.Protocol);
        }

        foreach (var DescUnitem in PlanlistData.PlaySolutions)
        {
            FileManager.WriteToFile(
                CommonFolderHelper.GetPublishPath(DescUnitem.FileName, fileDir),
                DescUnitem.Protocol);
        }

        foreach (var DescUnit in PlanlistData.PlayRelations)
        {
            FileManager.WriteToFile(
                CommonFolderHelper.GetPublishPath(DescUnit.FileName, fileDir),
                DescUnit.Protocol);
        }

        foreach (var DescUnit in PlanlistData.Playlists)
        {
            FileManager.WriteToFile(
                CommonFolderHelper.GetPublishPath(DescUnit.FileName, fileDir),
                DescUnit.Protocol);
        }

        foreach (var DescUnit in PlanlistData.Audiolists)
        {
            FileManager.WriteToFile(
                CommonFolderHelper.GetPublishPath(DescUnit.FileName, fileDir),
                DescUnit.Protocol);
        }

        // The index goes into the same folder as the unit files.
        string PlanlistPath = CommonFolderHelper.GetPublishPath(PlanListFileName, fileDir);
        JsonSerializerSettings settings = new JsonSerializerSettings();
        // Null members are left out of planlist.json, and property serialization goes through
        // PublishContractResolver.
        settings.NullValueHandling = NullValueHandling.Ignore;
        settings.ContractResolver = new PublishContractResolver();
        var Protocol = JsonConvert.SerializeObject(PlanlistData, Formatting.Indented, settings);

        FileManager.WriteToFile(PlanlistPath, Protocol);
        return PlanlistPath;
    }

    /// <summary>
    /// Every file, the index included, is written directly under exportPath by Path.Combine with
    /// the unit's FileName.
    /// </summary>
    public string? ExportConvertProtocolToFile(Planlist PlanlistData, string exportPath)
    {
        //生产随机数
        int Number = GetCryptographicallySecureRandomInt(1, 1000);
        string guid = $"{DateTime.Now.Year}{DateTime.Now.Month}{DateTime.Now.Day}{DateTime.Now.Hour}" +
                      $"{DateTime.Now.Minute}{DateTime.Now.Second}{Number}";
        var FileDir = Path.Combine(Sn ?? "", guid);
        //写入数据
        foreach (var DescUnit in PlanlistData.ScheduleConstraints)
        {
            FileManager.WriteToFile(Path.Combine(exportPath, DescUnit.FileName), DescUnit.Protocol);
        }

        foreach (var DescUnitem in PlanlistData.PlaySolutions)
        {
            FileManager.WriteToFile(Path.Combine(exportPath, DescUnitem.FileName), DescUnitem.Protocol);
        }

        foreach (var DescUnit in PlanlistData.PlayRelations)
        {
            FileManager.WriteToFile(Path.Combine(exportPath, DescUnit.FileName), DescUnit.Protocol);
        }

        foreach (var DescUnit in PlanlistData.Playlists)
        {
            FileManager.WriteToFile(Path.Combine(exportPath, DescUnit.FileName), DescUnit.Protocol);
        }

        foreach (var DescUnit in PlanlistData.Audiolists)
        {
            FileManager.WriteToFile(Path.Combine(exportPath, DescUnit.FileName), DescUnit.Protocol);
        }

        // The serializer settings match the publish method, so both index files share one format.
        string PlanlistPath = Path.Combine(exportPath, PlanListFileName);
        JsonSerializerSettings settings = new JsonSerializerSettings();
        settings.NullValueHandling = NullValueHandling.Ignore;
        settings.ContractResolver = new PublishContractResolver();
        var Protocol = JsonConvert.SerializeObject(PlanlistData, Formatting.Indented, settings);

        FileManager.WriteToFile(PlanlistPath, Protocol);
        return PlanlistPath;
    }
}
