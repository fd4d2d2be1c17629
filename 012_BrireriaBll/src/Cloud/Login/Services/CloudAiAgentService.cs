/*
 * Calls the AI image-generation queue endpoints on the user's cloud node and reacts to the
 * platform's error codes. Each method first resolves the node through GetCurrentServerNodeAsync
 * and returns null when there is none. A 406 carrying cloud error code 1001005 removes the
 * aigc_generateImage permission from the stored user, and a 401 starts a logout.
 */
using Brireria.BLL.Cloud.Login.Models;
using Brireria.BLL.Cloud.Request;
using Brireria.Base.Network.Http.Interface;

namespace Brireria.BLL.Cloud.Login.Services
{
    public class CloudAiAgentService : AbsCloudService, ICloudAiAgentService
    {
        public async Task<QueryWaitAigcStatusResponse?> QueryAigcWaitStatus()
        {
            ServerNode? serverNode = await GetCurrentServerNodeAsync();
            if (serverNode == null)
                return null;

            // The status query gives up after five seconds.
            HttpResponseData<QueryWaitAigcStatusResponse> responseData =
                await CloudPlatformClient.ForNode(serverNode)
                .GetAsync<QueryWaitAigcStatusResponse>(
                    "v1/web-backend-service/aigc/queue-status",
                    timeout: TimeSpan.FromSeconds(5));

            if (responseData.IsSuccess && responseData.Data is not null)
                return responseData.Data;

            // 处理特定的错误码
            if (responseData.Code == 406)
            {
                if (responseData.Data?.CloudErrorCode == "1001005")
                {
                    RemoveCloudUserAuth("aigc_generateImage");
                    return responseData.Data;
                }
            }

            if (responseData.Code == 401)
            {
                LogoutAsync();
            }
            // Every outcome other than success ends here, returning Data, which may be null.
            return responseData.Data;
        }

        public async Task<bool?> CancelWaitAgicTask()
        {
            ServerNode? serverNode = await GetCurrentServerNodeAsync();
            if (serverNode == null)
                return null;

            HttpResponseData<ErrorResponse> responseData =
                await CloudPlatformClient.ForNode(serverNode)
                .PostAsync<ErrorResponse>("v1/web-backend-service/aigc/cancel");

            // Returns true only for a successful response with a body; every other response ends
            // in false.
            if (responseData.IsSuccess && responseData.Data is not null)
                return responseData.IsSuccess;

            // 处理特定的错误码
            if (responseData.Code == 406)
            {
                if (responseData.Data?.CloudErrorCode == "1001005")
                {
                    RemoveCloudUserAuth("aigc_generateImage");
                    return false;
                }
            }

            if (responseData.Code == 401)
            {
                LogoutAsync();
            }
            return false;
        }
    }

}
