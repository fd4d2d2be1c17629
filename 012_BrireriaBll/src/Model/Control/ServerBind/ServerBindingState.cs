namespace Brireria.Bll.Model.Control.ServerBind
{
    /// <summary>
    /// The steps take implicit values 0 to 7 in declaration order, so inserting a step shifts every
    /// later value.
    /// </summary>
    public enum ServerBindingState
    {
        Init,                          // 初始状态 Token不存在
        GetToken,                      // 获取设备Token
        CheckPlayerName,               // 检查设备名称是否可用
        GetSN,                         // 获取SN号
        CheckSupportTcard,             // 检查是否支持通插卡
        GetWebSocketAddress,           // 获取WebSocketUrl
        CreateWebSocket,               // 创建与服务器的WebSocket
        Bind                           // 申请绑定
    }

    /// <summary>
    /// 绑定心跳状态码
    /// </summary>
    public enum ServerCareCode
    {
        #region  绑定的正常状态流转

        /// <summary>
        /// 未绑定
        /// </summary>
        NotBind,
        /// <summary>
        /// 检查状态
        /// </summary>
        Checking,
        /// <summary>
        /// 绑定中
        /// </summary>
        Binding,
        /// <summary>
        /// 被绑定
        /// </summary>
        BeBind,
        /// <summary>
        /// 已保存
        /// </summary>
        Saved,

        #endregion


        /// <summary>
        /// 绑定失败
        /// </summary>
        BindFail,
        /// <summary>
        /// 获取服务器websocket失败
        /// </summary>
        GetWebSocketFail,
        /// <summary>
        /// 创建WebSocket失败
        /// </summary>
        CreateWebSocketFail,
        /// <summary>
        /// 获取屏幕Mac地址失败
        /// </summary>
        GetMacFail,
        /// <summary>
        /// 获取屏幕分辨率失败
        /// </summary>
        GetScreenFail
    }


    /// <summary>
    /// Values 2, 3 and 5 are unassigned and OtherError is -1, so a default value of 0 reads as
    /// Success.
    /// </summary>
    public enum ServerBindingStatusCode
    {
        /// <summary>
        /// 业务执行成功
        /// </summary>
        Success = 0,

        /// <summary>
        /// 业务执行失败
        /// </summary>
        Error = 1,

        /// <summary>
        /// 请求服务器超时
        /// </summary>
        Timeout = 4,

        /// <summary>
        /// 服务器返回异常
        /// </summary>
        ServerError = 6,


        OtherError = -1

    }
    /// <summary>
    /// ServerError is 5 here but 6 in ServerBindingStatusCode, so these two enums cannot be
    /// converted into each other by number.
    /// </summary>
    public enum ServerBindingCareStatusCode
    {
        /// <summary>
        /// 业务执行成功
        /// </summary>
        Success = 0,

        /// <summary>
        /// 业务执行失败
        /// </summary>
        Error = 1,
        /// <summary>
        /// 已绑定通插卡
        /// </summary>
        Save = 2,
        /// <summary>
        /// 请求服务器超时
        /// </summary>
        Timeout = 4,
        /// <summary>
        /// 服务器返回异常
        /// </summary>
        ServerError = 5
    }
}
