/*
 * Shared, bindable holder of the current interface language; it stays EN until set.
 */
using Brireria.Base.Uitls.Models;
using Config;

namespace Brireria.UI.Resource.Theme
{
    /// <summary>
    /// 供界面绑定的当前语言（切换语言时由主窗口更新并通知界面）
    /// </summary>
    public class LangUsedToView : ViewModelBase
    {
        /// <summary>
        /// One instance for the whole app, so every binding sees the same language.
        /// </summary>
        public static LangUsedToView Instance { get; } = new LangUsedToView();

        private LanguageType _currentLang = LanguageType.EN;

        /// <summary>
        /// 当前界面语言
        /// </summary>
        public LanguageType CurrentLang
        {
            get => _currentLang;
            set => SetProperty(ref _currentLang, value);
        }
    }
}
