namespace Brireria.Base.FrameRouter.ViewModel;

/// <summary>
/// 路由页面视图模型的生命周期。
/// 导航到页面：OnNavigatedTo 然后 OnPageShow；被新页面盖住：OnPageHide；
/// 重新露出（返回）：OnPageShow；离开并移出历史：OnPageHide 然后 OnNavigatedAway。
/// CanNavigatedAway 返回 false 时不离开当前页面。
/// </summary>
public interface IRouterViewModelLifecycle
{
    void OnNavigatedTo(Dictionary<string, object> parameter = null);

    void OnPageShow();

    void OnPageHide();

    bool CanNavigatedAway();

    void OnNavigatedAway();
}
