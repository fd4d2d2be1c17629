namespace Brireria.Base.Network.Ftp;

/// <summary>
/// libcurl 返回码（CURLcode），数值与 libcurl 一致。
/// </summary>
public enum CurlCode
{
    /// <summary>CURLE_OK。</summary>
    Ok = 0,

    /// <summary>CURLE_UNSUPPORTED_PROTOCOL。</summary>
    UnsupportedProtocol = 1,

    /// <summary>CURLE_REMOTE_ACCESS_DENIED（旧名 CURLE_FTP_ACCESS_DENIED）。</summary>
    FtpAccessDenied = 9,

    /// <summary>CURLE_PARTIAL_FILE。</summary>
    PartialFile = 18,

    /// <summary>CURLE_UNKNOWN_OPTION（旧名 CURLE_UNKNOWN_TELNET_OPTION）。</summary>
    UnknownTelnetOption = 48,

    /// <summary>CURLE_REMOTE_FILE_NOT_FOUND。</summary>
    FileNotExist = 78,
}
