using Newtonsoft.Json;

namespace Brireria.BLL.Cloud.Login.Models;

/// <summary>
/// 积分余额接口返回 data 部分。
/// </summary>
public class CreditBalanceResponse : ErrorResponse
{
    /// <summary>
    /// Inherits the cloud error fields, which GetBalanceAsync reads on a 406.
    /// </summary>
    [JsonProperty("balance")]
    public int Balance { get; set; }

}
