/*
 * Models the credit history response as a total plus a page of entries, each carrying amount,
 * resulting balance and identifiers under the JSON names below.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Brireria.BLL.Cloud.Login.Models;

/// <summary>
/// 积分明细接口返回 data 部分。
/// </summary>
public class CreditDetailResponse : ErrorResponse
{
    [JsonProperty("total")]
    public int Total { get; set; }
    /// <summary>
    /// Starts as an empty list, so a response without an items field still yields an empty list
    /// rather than null.
    /// </summary>
    [JsonProperty("items")]
    public List<CreditDetailItem> Items { get; set; } = new();
}

/// <summary>
/// 积分明细单条记录。
/// </summary>
public class CreditDetailItem
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("uid")]
    public int Uid { get; set; }

    [JsonProperty("oid")]
    public int Oid { get; set; }
    [JsonProperty("operation")]

    public string Operation { get; set; } = string.Empty;

    [JsonProperty("changeType")]
    public int ChangeType { get; set; }

    [JsonProperty("amount")]
    public int Amount { get; set; }

    [JsonProperty("balanceAfter")]
    public int BalanceAfter { get; set; }

    [JsonProperty("aigcId")]
    public int AigcId { get; set; }

    [JsonProperty("createAt")]
    public long CreateAt { get; set; }
}
