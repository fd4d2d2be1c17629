namespace Brireria.Bll.Model.FourG
{
    /// <summary>
    /// 4G模块联网状态枚举
    /// </summary>
    public enum MobileNetworkStatus
    {
        ///<summary>模块未安装</summary>
        ModuleNotInstalled,
        ///<summary>模块异常</summary>
        ModuleAbnormality,
        ///<summary>未识别SIM卡</summary>
        SimCardNotRecognized,
        ///<summary>未应用该APN</summary>
        ApnNotApplication,
        ///<summary>SIM卡识别成功</summary>
        SoftSimSuccess,
        ///<summary>SIM卡识别失败</summary>
        SoftSimFailed,
        ///<summary>SIM卡识别状态未知</summary>
        SoftSimUnknown,
        ///<summary>实体SIM卡识别成功</summary>
        EntitySimSuccess,
        ///<summary>实体SIM卡识别失败</summary>
        EntitySimFailed,
        ///<summary>实体SIM卡识别状态未知</summary>
        EntitySimUnknown,
        ///<summary>读取失败</summary>
        ReadFailed
    }

}
