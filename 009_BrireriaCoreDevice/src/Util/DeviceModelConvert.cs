/*
 * Converts device records between the runtime DeviceModel, the database entity and the result of a
 * device discovery search. Model and entity carry the same fields, except that the model's screen
 * size is stored in the entity's Width and Height columns. A search result becomes a common device
 * at the given IP address. When the search reports no usable maximum width, a default is looked up
 * in the product model table, falling back to 4096.
 */
using Brireria.Base.Log;
using Brireria.Core.Device.Util;
using brireria.Core.Device.DAL.DBModel;
using brireria.Core.Device.Model.Device;

namespace brireria.Core.Device.Util;

internal static class DeviceModelConvert
{


    /// <summary>
    /// Writes ScreenWidth and ScreenHeight to Width and Height, while DisplayWidth and
    /// DisplayHeight keep their names. DeviceModelByDB reverses this pairing, so both methods must
    /// change together when a field is added.
    /// </summary>
    internal static DeviceModelEntity DeviceModelToDB(DeviceModel deviceModel)
    {
        return new DeviceModelEntity
        {
            ProductName = deviceModel.ProductName,
            Platform = deviceModel.Platform,
            Sn = deviceModel.Sn,
            DisplayWidth = deviceModel.DisplayWidth,
            DisplayHeight = deviceModel.DisplayHeight,
            Width = deviceModel.ScreenWidth,
            Height = deviceModel.ScreenHeight,
            MaxWidth = deviceModel.MaxWidth,
            AliasName = deviceModel.AliasName,
            Key = deviceModel.Key,
            FtpPort = deviceModel.FtpPort,
            TcpPort = deviceModel.TcpPort,
            SyssetFtpPort = deviceModel.SyssetFtpPort,
            SyssetTcpPort = deviceModel.SyssetTcpPort,
            TerminalEntrancePortHttps = deviceModel.TerminalEntrancePortHttps,
            TerminalEntrancePortWebSocket = deviceModel.TerminalEntrancePortWebSocket,
            ModelId = deviceModel.ModelId,
            Privacy = deviceModel.Privacy,
            IpAddress = deviceModel.IpAddress,
            IsAppointIp = deviceModel.IsAppointIp,
            OrderIndex = deviceModel.OrderIndex,
            Password = deviceModel.Password,
            Token= deviceModel.Token,
            DeviceGroupId= deviceModel.DeviceGroupId,
            AutoLogin = deviceModel.AutoLogin,
            DeviceType = deviceModel.DeviceType
        };
    }

    /// <summary>
    /// Uses the same field mapping as the single-device overload, applied through Select. A null
    /// list throws ArgumentNullException from LINQ rather than returning an empty list.
    /// </summary>
    internal static List<DeviceModelEntity> DeviceModelToDB(List<DeviceModel> deviceModels)
    {
        return deviceModels.Select(deviceModel => new DeviceModelEntity
        {
            ProductName = deviceModel.ProductName,
            Platform = deviceModel.Platform,
            Sn = deviceModel.Sn,
            DisplayWidth = deviceModel.DisplayWidth,
            DisplayHeight = deviceModel.DisplayHeight,
            Width = deviceModel.ScreenWidth,
            Height = deviceModel.ScreenHeight,
            MaxWidth = deviceModel.MaxWidth,
            AliasName = deviceModel.AliasName,
            Key = deviceModel.Key,
            FtpPort = deviceModel.FtpPort,
            TcpPort = deviceModel.TcpPort,
            SyssetFtpPort = deviceModel.SyssetFtpPort,
            SyssetTcpPort = deviceModel.SyssetTcpPort,
            TerminalEntrancePortHttps = deviceModel.TerminalEntrancePortHttps,
            TerminalEntrancePortWebSocket = deviceModel.TerminalEntrancePortWebSocket,
            ModelId = deviceModel.ModelId,
            Privacy = deviceModel.Privacy,
            IpAddress = deviceModel.IpAddress,
            IsAppointIp = deviceModel.IsAppointIp,
            OrderIndex = deviceModel.OrderIndex,
            Password = deviceModel.Password,
            Token = deviceModel.Token,
            DeviceGroupId=deviceModel.DeviceGroupId,
            AutoLogin = deviceModel.AutoLogin,
            DeviceType = deviceModel.DeviceType
        }).ToList();
    }

    /// <summary>
    /// Reads Width and Height back into ScreenWidth and ScreenHeight. IpBeans is not copied and
    /// stays unset.
    /// </summary>
    internal static DeviceModel DeviceModelByDB(DeviceModelEntity deviceModel)
    {
        return new DeviceModel
        {
            ProductName = deviceModel.ProductName,
            Platform = deviceModel.Platform,
            Sn = deviceModel.Sn,
            ScreenWidth = deviceModel.Width,
            ScreenHeight = deviceModel.Height,
            DisplayWidth = deviceModel.DisplayWidth,
            DisplayHeight = deviceModel.DisplayHeight,
            MaxWidth = deviceModel.MaxWidth,
            AliasName = deviceModel.AliasName,
            Key = deviceModel.Key,
            FtpPort = deviceModel.FtpPort,
            TcpPort = deviceModel.TcpPort,
            SyssetFtpPort = deviceModel.SyssetFtpPort,
            SyssetTcpPort = deviceModel.SyssetTcpPort,
            TerminalEntrancePortHttps = deviceModel.TerminalEntrancePortHttps,
            TerminalEntrancePortWebSocket = deviceModel.TerminalEntrancePortWebSocket,
            ModelId = deviceModel.ModelId,
            Privacy = deviceModel.Privacy,
            IpAddress = deviceModel.IpAddress,
            IsAppointIp = deviceModel.IsAppointIp,
            OrderIndex = deviceModel.OrderIndex,
            Password = deviceModel.Password,
            Token = deviceModel.Token,
            DeviceGroupId = deviceModel.DeviceGroupId,
            AutoLogin = deviceModel.AutoLogin,
            DeviceType = deviceModel.DeviceType
        };
    }


    /// <summary>
    /// The search result's width and height go to DisplayWidth and DisplayHeight, leaving
    /// ScreenWidth and ScreenHeight unset. Fields such as Password, Token, DeviceGroupId,
    /// OrderIndex and AutoLogin are not filled, and the IP address comes from the caller rather
    /// than from the search result.
    /// </summary>
    internal static DeviceModel DeviceModelBySearch(SearchResultDeviceModel deviceModel,string ipAddress)
    {
        var maxWidth = deviceModel.maxWidth;
        // Any width below 1, such as 0 or a negative value, counts as not reported and is replaced
        // by the product default.
        if(maxWidth < 1)
        {
            maxWidth = GetDefaultMaxWidth(deviceModel.productName);
        }

        return new DeviceModel
        {
            ProductName = deviceModel.productName,
            Platform = deviceModel.platform,
            Sn = deviceModel.sn,
            DisplayWidth = deviceModel.width,
            DisplayHeight = deviceModel.height,
            MaxWidth = maxWidth,
            AliasName = deviceModel.aliasName,
            Key = deviceModel.key,
            FtpPort = deviceModel.ftpPort,
            TcpPort = deviceModel.tcpPort,
            SyssetFtpPort = deviceModel.syssetFtpPort,
            SyssetTcpPort = deviceModel.syssetTcpPort,
            TerminalEntrancePortHttps = deviceModel.terminalEntrancePortHttps,
            TerminalEntrancePortWebSocket = deviceModel.terminalEntrancePortWebSocket,
            ModelId = deviceModel.modelId,
            Privacy = deviceModel.privacy,
            IpAddress = ipAddress,
            IpBeans = deviceModel.ipBeans,
            DeviceType =  DeviceType.CommonDevice
        };
    }

    private static int GetDefaultMaxWidth(string productName)
    {
        // Matches by substring: the first entry whose ProductName or SmallModelName contains the
        // searched name wins, so list order decides between several matches.
        var productModel = ProductModelsDataHelper.GetProductModelsDataList().FirstOrDefault(x=>x.ProductName.Contains(productName)||x.SmallModelName.Contains(productName));

        // No matching product model means the 4096 default is used.
        if (productModel == null)
        {
            return 4096;
        }
        try
        {
            // Example: a table MaxWidth of "3840" gives 3840, while "0" or non-numeric text such
            // as "abc" gives 4096.
            if (int.TryParse(productModel.MaxWidth, out int maxwidth))
            {
                return maxwidth == 0? 4096:maxwidth;
            }
            else
            {
                return 4096;
            }
        }
        catch (Exception e)
        {
            // Any exception while reading the product's width is logged under the device manager
            // module and the 4096 default is still returned, so a lookup failure does not stop the
            // device from being built.
            NLogHelper.LogError(LogModuleType.DeviceManager, "获取产品型号" + productName + "的规格信息失败", e);
            return 4096;
        }
    }

}
