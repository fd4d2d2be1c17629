/*
 * Lists the interface languages; each alias shares its canonical member's value, so either name
 * parses to the same language.
 */
namespace Config
{
    /// <summary>
    /// 软件界面语言（规范成员名即语言文件名与存储值）
    /// 别名与其规范成员同值，紧随其后声明，ToString() 因此仍给出规范名；VIETNAMESE 只用于云端节点选择。
    /// </summary>
    public enum LanguageType
    {
        ZH,
        Chinese = ZH,
        CHINESE_SIMPLIFIED = ZH,
        zh_cn = ZH,
        /// <summary>
        /// TW follows zh_cn (= ZH = 0) and so gets 1; each canonical name continues from the alias
        /// declared before it.
        /// </summary>
        TW,
        Chinese_tw = TW,
        zh_hk = TW,
        EN,
        English = EN,
        ENGLISH = EN,
        FR,
        Frech = FR,
        ES,
        Spainish = ES,
        JP,
        Japanese = JP,
        KR,
        Korean = KR,
        KoreanNew = KR,
        AR,
        Arabic = AR,
        IT,
        Italian = IT,
        PT,
        Portuguese = PT,
        DE,
        German = DE,
        TR,
        Turkish = TR,
        VIETNAMESE
    }
}
