/*
 * Generic response envelope read from JSON with Newtonsoft, where statusCode and data are the
 * serialized fields. IsSuccess accepts either 0 or 10000 as success. The Success, Error and Create
 * factories all pass through to the constructor, which sets StatusCode and Data.
 */
#nullable disable
using Newtonsoft.Json;

namespace brireria.Core.Program.Protocol
{
    public class NodeResultData<T>
    {
        /// <summary>
        /// The code that Success uses; IsSuccess also accepts 10000.
        /// </summary>
        private const int SUCCESS_CODE = 0;

        [JsonProperty("statusCode")]
        public int StatusCode { get; set; }

        /// <summary>
        /// 实际返回的数据
        /// </summary>
        [JsonProperty("data")]
        public T Data { get; set; }

        /// <summary>
        /// 运行成功
        /// </summary>
        public bool IsSuccess => StatusCode == 10000 || StatusCode == SUCCESS_CODE;

        public NodeResultData(int code, T data = default(T), string originalMessage = null, string originalData = null, string sn = null)
        {
            StatusCode = code;
            Data = data;
        }

        /// <summary>
        /// 创建成功返回
        /// </summary>
        public static NodeResultData<T> Success(T data = default(T), string originalMessage = null, string originalData = null, string sn = null)
        {
            // Builds the result with code 0, so IsSuccess is true for it.
            return Create(SUCCESS_CODE, data, originalMessage, originalData, sn);
        }

        /// <summary>
        /// 创建Error返回
        /// </summary>
        public static NodeResultData<T> Error(int code, string originalMessage = null, string originalData = null, string sn = null)
        {
            // Data is default(T), for example null for reference types and 0 for int.
            return Create(code, default(T), originalMessage, originalData, sn);
        }

        /// <summary>
        /// 创建返回
        /// </summary>
        public static NodeResultData<T> Create(int code, T data = default(T), string originalMessage = null, string originalData = null, string sn = null)
        {
            return new NodeResultData<T>(code, data, originalMessage, originalData, sn);
        }
    }
}
