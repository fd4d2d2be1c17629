namespace Config.Models
{
    /// <summary>
    /// 软件界面语言（成员名即语言文件名与存储值）
    /// </summary>
    public enum LanguageType
    {
        ZH,
        TW,
        EN,
        FR,
        ES,
        JP,
        KR,
        AR,
        IT,
        PT,
        DE,
        TR
    }
}
