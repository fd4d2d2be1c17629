/*
 * Drives navigation for one content host. Routes map names to page types and creation modes; pages
 * are built by reflection with an optional injected view model, and each shown page is handed to
 * the showContent delegate. A history stack of name and page pairs supports going back, and
 * navigating to a singleton already in history unwinds the stack back to it. Lifecycle calls reach
 * a page only when its DataContext implements IRouterViewModelLifecycle. Every operation completes
 * synchronously, even where a Task is returned.
 */
using System.Reflection;
using Brireria.Base.FrameRouter.Attributes;
using Brireria.Base.FrameRouter.Navigation;
using Brireria.Base.FrameRouter.ViewModel;
using Brireria.Base.Log;

namespace Brireria.Base.FrameRouter.Service;

/// <summary>
/// 一个 Frame 的路由：按名称注册页面类型，导航时创建（或复用）页面并交给 showContent 显示，
/// 维护返回历史和首页，并按 IRouterViewModelLifecycle 通知页面的视图模型。
/// 页面的视图模型取自页面的 DataContext 属性。
/// </summary>
public class RouterService
{
    private readonly Action<object> _showContent;
    private readonly Dictionary<string, (Type PageType, RouterPageStartType StartType)> _routes = new();
    private readonly Dictionary<string, object> _singletons = new();
    /// <summary>
    /// Holds covered pages, oldest first; the current page is never in this list.
    /// </summary>
    private readonly List<(string Name, object Page)> _history = new();

    public RouterService(Action<object> showContent)
    {
        _showContent = showContent ?? throw new ArgumentNullException(nameof(showContent));
    }

    /// <summary>
    /// 当前显示的路由名称，没有时为 null
    /// </summary>
    public string CurrentRoute { get; private set; }

    /// <summary>
    /// 当前显示的页面，没有时为 null
    /// </summary>
    public object CurrentPage { get; private set; }

    public string HomeRoute { get; private set; }

    /// <summary>
    /// 注册（或替换）一个路由
    /// </summary>
    public void RegisterRoute(string name, Type pageType, RouterPageStartType startType = RouterPageStartType.Singleton)
    {
        _routes[name] = (pageType, startType);
        // Dropping the cached page makes the next navigation build a new instance of the new type;
        // a page already in history or on screen is not affected.
        _singletons.Remove(name);
    }

    /// <summary>
    /// 导航到 name，返回显示的页面；路由未注册或当前页面拒绝离开时返回 null。
    /// 单例页面已在返回历史中时，回退到它（其上的页面移出历史）。显示页面后以该页面调用 callback。
    /// </summary>
    public Task<object> NavigateTo(string name, Dictionary<string, object> parameter = null, Action<object> callback = null)
    {
        if (name == null || !_routes.TryGetValue(name, out var route))
        {
            NLogHelper.LogWarn($"[Router] route not registered: {name}");
            return Task.FromResult<object>(null);
        }

        // The current page blocks navigation only when its lifecycle view model returns false from
        // CanNavigatedAway; pages without one never block.
        if (CurrentPage != null && GetLifecycle(CurrentPage)?.CanNavigatedAway() == false)
        {
            return Task.FromResult<object>(null);
        }

        // Navigating again to the singleton already on screen only re-sends OnNavigatedTo with the
        // new parameters; there is no OnPageShow and no history change.
        if (route.StartType == RouterPageStartType.Singleton && CurrentRoute == name)
        {
            GetLifecycle(CurrentPage)?.OnNavigatedTo(parameter);
            callback?.Invoke(CurrentPage);
            return Task.FromResult(CurrentPage);
        }

        // NewInstance routes never search history, so each visit pushes another entry.
        var historyIndex = route.StartType == RouterPageStartType.Singleton
            ? _history.FindIndex(entry => entry.Name == name)
            : -1;
        if (historyIndex >= 0)
        {
            // Example: with history A, B and current C, navigating to singleton A finds index 0. C
            // and B receive hide and away, A is popped and shown again from the cache, and the
            // history ends up empty.
            LeaveCurrent();
            while (_history.Count > historyIndex + 1)
            {
                Leave(PopHistory().Page);
            }

            PopHistory();
        }
        else if (CurrentPage != null)
        {
            GetLifecycle(CurrentPage)?.OnPageHide();
            _history.Add((CurrentRoute, CurrentPage));
        }

        var page = GetOrCreatePage(name, route.PageType, route.StartType);
        Show(name, page);
        var lifecycle = GetLifecycle(page);
        lifecycle?.OnNavigatedTo(parameter);
        lifecycle?.OnPageShow();
        callback?.Invoke(page);
        return Task.FromResult(page);
    }

    /// <summary>
    /// 返回上一页；没有历史或当前页面拒绝离开时不动。
    /// </summary>
    public void GoBack()
    {
        if (_history.Count == 0 || GetLifecycle(CurrentPage)?.CanNavigatedAway() == false)
        {
            return;
        }

        LeaveCurrent();
        var previous = PopHistory();
        Show(previous.Name, previous.Page);
        // Unlike NavigateTo, the revealed page gets only OnPageShow, not OnNavigatedTo.
        GetLifecycle(previous.Page)?.OnPageShow();
    }

    /// <summary>
    /// 回到首页
    /// </summary>
    public void GoHome()
    {
        if (HomeRoute != null)
        {
            NavigateTo(HomeRoute);
        }
    }

    /// <summary>
    /// 设置首页并导航过去；clearHistory 为 true 时先让当前页面和历史页面全部离开。
    /// </summary>
    public void SetHomeRoute(string name, bool clearHistory)
    {
        HomeRoute = name;
        if (clearHistory)
        {
            // Clearing first empties the singleton cache, so a singleton home page is rebuilt as a
            // fresh instance.
            Clear();
        }

        NavigateTo(name);
    }

    /// <summary>
    /// 当前页面和历史页面全部离开，清空历史和缓存的单例页面。
    /// </summary>
    public void Clear()
    {
        LeaveCurrent();
        while (_history.Count > 0)
        {
            Leave(PopHistory().Page);
        }

        // CurrentPage and CurrentRoute become null without calling showContent, so the host keeps
        // displaying the last page until the next navigation. Clear does not consult
        // CanNavigatedAway.
        _singletons.Clear();
        CurrentPage = null;
        CurrentRoute = null;
    }

    private object GetOrCreatePage(string name, Type pageType, RouterPageStartType startType)
    {
        if (startType == RouterPageStartType.Singleton && _singletons.TryGetValue(name, out var cached))
        {
            return cached;
        }

        // The view model is assigned only if the page type has a public DataContext property,
        // which is found by name through reflection.
        var page = Activator.CreateInstance(pageType);
        var viewModelType = pageType.GetCustomAttribute<InjectViewModelAttribute>()?.ViewModelType;
        if (viewModelType != null)
        {
            pageType.GetProperty("DataContext")?.SetValue(page, Activator.CreateInstance(viewModelType));
        }

        if (startType == RouterPageStartType.Singleton)
        {
            _singletons[name] = page;
        }

        return page;
    }

    private void Show(string name, object page)
    {
        CurrentRoute = name;
        CurrentPage = page;
        _showContent(page);
    }

    private void LeaveCurrent()
    {
        if (CurrentPage != null)
        {
            Leave(CurrentPage);
        }
    }

    private static void Leave(object page)
    {
        var lifecycle = GetLifecycle(page);
        lifecycle?.OnPageHide();
        lifecycle?.OnNavigatedAway();
    }

    private (string Name, object Page) PopHistory()
    {
        var last = _history[^1];
        _history.RemoveAt(_history.Count - 1);
        return last;
    }

    private static IRouterViewModelLifecycle GetLifecycle(object page)
    {
        // DataContext is read reflectively on the runtime type. A null page, a missing property or
        // a non-lifecycle value all give null.
        return page?.GetType().GetProperty("DataContext")?.GetValue(page) as IRouterViewModelLifecycle;
    }
}
