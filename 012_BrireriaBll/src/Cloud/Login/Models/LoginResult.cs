namespace Brireria.BLL.Cloud.Login.Models;

/// <summary>
/// 登录结果：成功时带用户资料，失败时带错误信息与错误码
/// </summary>
public class LoginResult
{
    public bool IsSuccess { get; private init; }

    public UserInfo UserInfo { get; private init; }

    public string ErrorMessage { get; private init; }

    public string ErrorCode { get; private init; }

    public static LoginResult Success(UserInfo userInfo) => new() { IsSuccess = true, UserInfo = userInfo };

    public static LoginResult Fail(string errorMessage, string errorCode) => new() { ErrorMessage = errorMessage, ErrorCode = errorCode };
}
