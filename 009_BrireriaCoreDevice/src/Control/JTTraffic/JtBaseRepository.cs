/*
 * Shared base for JT traffic repositories: it sends JTData packets through the gateway to the
 * device's TCP or UDP traffic endpoint and turns replies into typed results. GetJTData posts over
 * TCP and, before handing the reply on, tries to decrypt its traffic bytes with the device's
 * encryption config. Errors in that step are logged and the reply is passed on as received.
 * GetJTudpData posts over UDP without decryption. PartialUpdate sends a real-time update through
 * GetJTData and reports true only for the expected acknowledgement bytes.
 */
using brireria.Core.Device.Control;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Device.Model.JTTraffic;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Protocol;
using Brireria.Base.Log;
using Brireria.Core.Device.Control.JTTraffic.Extension;

namespace Brireria.Core.Device.Control.JTTraffic;

public abstract class JtBaseRepository : BaseRepository
{
    protected const byte SUCCESS_CODE = 0x01;
    protected const string DOWNLOAD_URL = "/sdcard/nova/viplex_terminal/updateProgram/";

    protected JtBaseRepository(DeviceModel deviceModel)
        : base(deviceModel)
    {
    }

    /// <summary>
    /// True when the call succeeded and the reply carries more than lenth traffic bytes; with lenth
    /// 1 at least two bytes exist, so indexes 0 and 1 can be read.
    /// </summary>
    protected static bool SuccessData(ResultData<JTData> result,JTData recvData, int lenth = 0)
    {
        return result != null && result.IsSuccess && recvData.TrafficData != null && recvData.TrafficData.Length > lenth;
    }

    protected static void SetResultInvoke<T>(ResultData<JTData> result, Action<ResultData<T>>? onResult, T? res)
    {
        // Keeps the reply's code, Sn and original message so callers still see the transport
        // status, while Data holds the typed value.
        var resultData = new ResultData<T>(result.Code, default)
        {  
            Sn = result.Sn,
            OriginalMessage = result.OriginalMessage,
            Data = res
        };
        onResult?.Invoke(resultData);
    }

    /// <summary>Hands on the reply's code with no data.</summary>
    protected static void SetResultInvoke<T>(ResultData<JTData> result, Action<ResultData<T>>? onResult)
    {
        SetResultInvoke(result, onResult, default(T));
    }

    protected void GetJTData(JTData data, Action<ResultData<JTData>> onResult)
    {
        var gpc = new GatewayProtocolCallBack<JTData>(reviceResult =>
        {
            try
            {
                // Runs before onResult so the caller receives decrypted traffic bytes whenever
                // decryption succeeds.
                TryDecryptTrafficResponse(reviceResult);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError($"JT trafficData 解密流程异常，跳过解密 SN={DeviceModel.Sn}", ex);
            }

            onResult?.Invoke(reviceResult);
        });
        
        GatewayProtocol.Instance.PostAsync(gpc, DeviceModel, "/terminal/core/v1/traffic/tcp", null, data);
    }

    private void TryDecryptTrafficResponse(ResultData<JTData> result)
    {
        if (!result.IsSuccess)
        {
            return;
        }

        var config = JtTrafficEncryptionManager.Instance.GetConfig(DeviceModel.Sn);
        var trafficData = result.Data?.TrafficData;
        // A missing or empty payload is only warned about when encryption is enabled for this
        // device.
        if (trafficData == null || trafficData.Length == 0)
        {
            if (config.IsEnabled)
            {
                NLogHelper.LogWarn(
                    $"JT HTTP 响应无有效 trafficData，跳过解密 SN={DeviceModel.Sn}, code={result.Code}, dataNull={result.Data == null}");
            }

            return;
        }

        var (code, decrypted) = JtTrafficCryptoService.Instance.TryDecryptResponse(config, trafficData, DeviceModel.Sn);
        // For any outcome other than Success the received bytes are left in place.
        if (code == JtTrafficDecryptResult.Success)
        {
            result.Data!.TrafficData = decrypted;
        }
    }

    protected void GetJTudpData(JTData data, Action<ResultData<JTData>> onResult)
    {
        var gpc = new GatewayProtocolCallBack<JTData>(reviceResult =>
        {
            onResult?.Invoke(reviceResult);
        });
        GatewayProtocol.Instance.PostAsync(gpc, DeviceModel, "/terminal/core/v1/traffic/udp", null, data);
    }


    protected void PartialUpdate(int index, PartialUpdateOperationType partialUpdateOperationType,
        Action<ResultData<bool>> onResult, byte[]? content = null)
    {
        // The operation type and index travel as a two-byte parameter block.
        var pushData = new JTData(InstructionCode.RealTimeUpdate, content,
            [(byte)partialUpdateOperationType, (byte)index]);
        GetJTData(pushData, result =>
        {
            var recvData = result.Data;
            // Success needs at least two reply bytes: 0x89 followed by 1.
            if (recvData != null && SuccessData(result, recvData, 1) &&
                recvData.TrafficData[0] == 0x89 && recvData.TrafficData[1] == 1)
            {
                SetResultInvoke(result, onResult, true);
            }
            else
            {
                SetResultInvoke(result, onResult, false);
            }
        });
    }
}
