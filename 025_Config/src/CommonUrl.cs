/*
 * Holds four process-wide server values; each starts null, despite its non-null type, until other
 * code assigns it.
 */
namespace Config
{
    /// <summary>
    /// 服务器的请求地址
    /// </summary>
    public static class CommonUrl
    {
        public static string DomainUrl { get; set; } = null!;

        public static string ManagerUrl { get; set; } = null!;

        public static string OssUrl { get; set; } = null!;

        public static string NodeKey { get; set; } = null!;
    }
}
