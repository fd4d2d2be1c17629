namespace Brireria.Base.Network.Ftp;

/// <summary>
/// curl_easy_setopt 选项（CURLoption），数值与 libcurl 一致：
/// long 类 0+，指针类 10000+，回调类 20000+，curl_off_t 类 30000+。
/// </summary>
public enum CurlOption
{
    Timeout = 13,
    LowSpeedLimit = 19,
    LowSpeedTime = 20,
    Verbose = 41,
    NoProgress = 43,
    Upload = 46,
    /// <summary>CURLOPT_DIRLISTONLY。</summary>
    FtpListOnly = 48,
    /// <summary>CURLOPT_APPEND。</summary>
    FtpAppend = 50,
    ConnectTimeout = 78,
    NoSignal = 99,
    FtpCreateMissingDirs = 110,

    WriteData = 10001,
    Url = 10002,
    UserPwd = 10005,
    ReadData = 10009,
    ErrorBuffer = 10010,
    Quote = 10028,

    WriteFunction = 20011,
    ReadFunction = 20012,
    ProgressFunction = 20056,
    DebugFunction = 20094,
    CURLOPT_XFERINFOFUNCTION = 20219,

    InFileSizeLarge = 30115,
}
