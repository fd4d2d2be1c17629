/*
 * Base view model that turns MessageCenter device-tree messages into virtual hooks and ties
 * language and theme handlers to load and unload. A static subscription keeps the latest selection
 * message for the whole process, so an instance loaded after the tree selected something replays
 * that message in OnLoaded. Selection messages set SelectedTreeItemModel and its cached status.
 * State messages compare that cached status with the new one to choose among the status, login and
 * logout hooks.
 */
using System.Windows.Threading;
using Base.MessageCenter;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Uitls.Models;
using Brireria.Bll.Model.Device;
using brireria.Core.Device.Model.Device;
using Config;
using Config.Models;

namespace Brireria.UI.Common.ViewModel;

/// <summary>
/// 跟随设备树选中项的视图模型基类。
/// 设备树发布 "SelectDeviceTreeItem"（单选时为只含一项的 List&lt;TreeItemModel&gt;，多选时为
/// List&lt;TreeDeviceItemModel&gt;，清空时为 null），选中设备状态变化时发布 "DeviceStateChanged"
/// （数据为该树项）。本类把它们转成 OnTreeItemSelectChanged / OnTreeDeviceItemListSelectChanged /
/// OnTreeDeviceItemStatusChanged / OnTreeDeviceItemLogined / OnTreeDeviceItemLogout。
/// 消息只在加载期间接收（构造参数 isAlwaysSubscribe 为 true 时从创建起一直接收）。
/// 用 RegisterLanguageChangedHandler / RegisterThemeChangedHandler 注册的处理方法从注册起生效，卸载期间断开，
/// 重新加载时接回，若期间语言或主题已变化则补调一次。
/// </summary>
public abstract class UiDeviceSelectedViewModel : LifecycleViewModelBase
{
    private const string SelectDeviceTreeItemMessage = "SelectDeviceTreeItem";
    private const string DeviceStateChangedMessage = "DeviceStateChanged";

    /// <summary>
    /// 设备树最近一次发布的选择；视图模型在设备选中之后才加载时，由 OnLoaded 补发给它
    /// </summary>
    private static MessageEventArgs _lastSelectMessage;

    /// <summary>
    /// 首个实例（主窗口视图模型）创建时开始记录
    /// </summary>
    static UiDeviceSelectedViewModel()
    {
        // Never disposed, so _lastSelectMessage follows every published selection for the process
        // lifetime, whether or not any instance is loaded.
        MessageCenter.Instance.Subscribe(SelectDeviceTreeItemMessage, (_, e) => _lastSelectMessage = e);
    }

    private readonly bool _isAlwaysSubscribe;
    private readonly List<EventHandler<LanguageType>> _languageHandlers = new();
    private readonly List<EventHandler<AppThemeType>> _themeHandlers = new();
    private IMessageSubscription _selectSubscription;
    private IMessageSubscription _stateSubscription;
    private TreeDeviceItemModel _selectedTreeItemModel;
    /// <summary>
    /// The last status seen for the selected device, set on selection and on each matching state
    /// message; the login and logout checks compare against it.
    /// </summary>
    private DeviceStatus? _selectedDeviceStatus;
    /// <summary>
    /// Starts true, so handlers registered before the first load subscribe at once and the first
    /// AttachHandlers call returns immediately.
    /// </summary>
    private bool _handlersAttached = true;
    /// <summary>
    /// Language and theme as of the last detach; AttachHandlers compares them with the current
    /// values to decide on the catch-up call.
    /// </summary>
    private LanguageType _handledLanguage = CommonAppConfig.AppCurrentLanguage;
    private AppThemeType _handledTheme = CommonAppConfig.AppCurrentThemeType;

    protected UiDeviceSelectedViewModel(bool isAlwaysSubscribe)
    {
        _isAlwaysSubscribe = isAlwaysSubscribe;
        if (isAlwaysSubscribe)
        {
            SubscribeEvent();
        }
    }

    /// <summary>
    /// 当前选中的设备；选中分组、多台设备或没有选中时为 null
    /// </summary>
    public TreeDeviceItemModel SelectedTreeItemModel
    {
        get => _selectedTreeItemModel;
        set
        {
            if (SetProperty(ref _selectedTreeItemModel, value))
            {
                // Re-caching here makes the next state message compare against the newly selected
                // device's status, not the previous device's.
                _selectedDeviceStatus = value?.Status;
            }
        }
    }

    public override void OnLoaded()
    {
        base.OnLoaded();
        if (!_isAlwaysSubscribe)
        {
            SubscribeEvent();
            // Replays a selection published before this instance subscribed. Always-subscribed
            // instances received it live and skip the replay.
            if (_lastSelectMessage != null)
            {
                OnSelectDeviceTreeItemMessage(this, _lastSelectMessage);
            }
        }

        AttachHandlers();
    }

    public override void OnUnLoad()
    {
        base.OnUnLoad();
        if (!_isAlwaysSubscribe)
        {
            UnSubscribeEvent();
        }

        DetachHandlers();
    }

    /// <summary>
    /// 订阅设备树消息；重复调用不会重复订阅。
    /// </summary>
    protected virtual void SubscribeEvent()
    {
        _selectSubscription ??= MessageCenter.Instance.Subscribe(SelectDeviceTreeItemMessage, OnSelectDeviceTreeItemMessage, DispatcherPriority.DataBind);
        _stateSubscription ??= MessageCenter.Instance.Subscribe(DeviceStateChangedMessage, OnDeviceStateChangedMessage, DispatcherPriority.DataBind);
    }

    private void UnSubscribeEvent()
    {
        // Nulled after Dispose, so the next SubscribeEvent creates fresh subscriptions instead of
        // keeping disposed ones.
        _selectSubscription?.Dispose();
        _selectSubscription = null;
        _stateSubscription?.Dispose();
        _stateSubscription = null;
    }

    /// <summary>
    /// 单选一个树项（分组、设备或 null）：更新 SelectedTreeItemModel 并调用 OnTreeItemSelectChanged。
    /// force 为 false 时，与当前选中的是同一项则不处理。
    /// </summary>
    protected void OnSelectDeviceTreeItem(TreeItemModel item, bool force = true)
    {
        // Only a non-null item that is the very same object as the selected device is skipped;
        // null always goes through.
        if (!force && item != null && ReferenceEquals(item, SelectedTreeItemModel))
        {
            return;
        }

        // A group or any other non-device item clears SelectedTreeItemModel, yet
        // OnTreeItemSelectChanged still receives the original item.
        SelectedTreeItemModel = item as TreeDeviceItemModel;
        OnTreeItemSelectChanged(item);
    }

    /// <summary>
    /// 选中项变化（单选路径）
    /// </summary>
    protected virtual void OnTreeItemSelectChanged(TreeItemModel model)
    {
    }

    /// <summary>
    /// 多选设备列表变化（列表路径）。只有一台设备时它成为 SelectedTreeItemModel，否则为 null；
    /// 不调用 OnTreeItemSelectChanged。
    /// </summary>
    protected virtual void OnTreeDeviceItemListSelectChanged(List<TreeDeviceItemModel> treeDeviceModelList)
    {
        // For example, [A] selects A, while [A, B], an empty list or null all give null.
        SelectedTreeItemModel = treeDeviceModelList?.Count == 1 ? treeDeviceModelList[0] : null;
    }

    /// <summary>
    /// 选中设备的状态变化
    /// </summary>
    protected virtual void OnTreeDeviceItemStatusChanged(DeviceModel device)
    {
    }

    /// <summary>
    /// 选中设备登录成功：当作重新选中它
    /// </summary>
    protected virtual void OnTreeDeviceItemLogined(TreeDeviceItemModel treeDeviceItemModel, DeviceStatus oldDeviceStatus)
    {
        // Compared by reference, so a different object with the same SN does not trigger
        // reselection, even though the state message accepts it.
        if (treeDeviceItemModel != null && ReferenceEquals(treeDeviceItemModel, SelectedTreeItemModel))
        {
            OnTreeItemSelectChanged(treeDeviceItemModel);
        }
    }

    /// <summary>
    /// 选中设备从已登录变为未登录
    /// </summary>
    protected virtual void OnTreeDeviceItemLogout(TreeDeviceItemModel treeDeviceItemModel, DeviceStatus oldDeviceStatus)
    {
    }

    /// <summary>
    /// 注册语言变化处理方法（卸载期间不生效）
    /// </summary>
    protected void RegisterLanguageChangedHandler(EventHandler<LanguageType> handler)
    {
        // Kept in the list even while detached so that AttachHandlers can subscribe it later.
        // Adding the same handler twice subscribes it twice.
        _languageHandlers.Add(handler);
        if (_handlersAttached)
        {
            CommonAppConfig.AppLanguageChanged += handler;
        }
    }

    /// <summary>
    /// 注册主题变化处理方法（卸载期间不生效）
    /// </summary>
    protected void RegisterThemeChangedHandler(EventHandler<AppThemeType> handler)
    {
        _themeHandlers.Add(handler);
        if (_handlersAttached)
        {
            CommonAppConfig.AppThemeTypeChanged += handler;
        }
    }

    /// <summary>
    /// 多语言/资源字典获取，交给 ResourceDictionaryManager
    /// </summary>
    protected static string GetResource(string key, string defaultValue = null) => ResourceDictionaryManager.GetResource(key, defaultValue);

    /// <summary>
    /// 资源字典对象获取，交给 ResourceDictionaryManager
    /// </summary>
    protected static T GetResourceObj<T>(string key, T defaultValue = default) => ResourceDictionaryManager.GetResourceObj(key, defaultValue);

    private void OnSelectDeviceTreeItemMessage(object sender, MessageEventArgs e)
    {
        // List<T> is invariant, so a List<TreeDeviceItemModel> never matches the
        // List<TreeItemModel> case. Null or any other data clears the selection.
        switch (e.Data)
        {
            case List<TreeDeviceItemModel> devices:
                OnTreeDeviceItemListSelectChanged(devices);
                break;
            case List<TreeItemModel> items:
                // Only the first item counts and an empty list selects null. force defaults to
                // true, so reselecting the same item is not skipped.
                OnSelectDeviceTreeItem(items.FirstOrDefault());
                break;
            default:
                OnSelectDeviceTreeItem(null);
                break;
        }
    }

    private void OnDeviceStateChangedMessage(object sender, MessageEventArgs e)
    {
        // Matched by SN, so another object for the same device still counts.
        if (e.Data is not TreeDeviceItemModel item || SelectedTreeItemModel == null || item.SN != SelectedTreeItemModel.SN)
        {
            return;
        }

        // With no cached status the old one counts as NotVisible, so an OnlineLogged update
        // reports a login.
        var oldStatus = _selectedDeviceStatus ?? DeviceStatus.NotVisible;
        var newStatus = item.Status;
        _selectedDeviceStatus = newStatus;
        OnTreeDeviceItemStatusChanged(item.DeviceModel);
        // For example, NotVisible → OnlineLogged calls the login hook, OnlineLogged → NotVisible
        // calls the logout hook, and OnlineLogged → OnlineLogged calls neither. The status hook
        // above runs every time.
        if (newStatus == DeviceStatus.OnlineLogged && oldStatus != DeviceStatus.OnlineLogged)
        {
            OnTreeDeviceItemLogined(item, oldStatus);
        }
        else if (oldStatus == DeviceStatus.OnlineLogged && newStatus != DeviceStatus.OnlineLogged)
        {
            OnTreeDeviceItemLogout(item, oldStatus);
        }
    }

    private void AttachHandlers()
    {
        if (_handlersAttached)
        {
            return;
        }

        _handlersAttached = true;
        foreach (var handler in _languageHandlers)
        {
            CommonAppConfig.AppLanguageChanged += handler;
            // Catch-up: the handler is called once with the current language if it changed while
            // unloaded. _handledLanguage is not updated here; it is taken again at the next
            // detach.
            if (_handledLanguage != CommonAppConfig.AppCurrentLanguage)
            {
                handler(this, CommonAppConfig.AppCurrentLanguage);
            }
        }

        foreach (var handler in _themeHandlers)
        {
            CommonAppConfig.AppThemeTypeChanged += handler;
            if (_handledTheme != CommonAppConfig.AppCurrentThemeType)
            {
                handler(this, CommonAppConfig.AppCurrentThemeType);
            }
        }
    }

    private void DetachHandlers()
    {
        foreach (var handler in _languageHandlers)
        {
            CommonAppConfig.AppLanguageChanged -= handler;
        }

        foreach (var handler in _themeHandlers)
        {
            CommonAppConfig.AppThemeTypeChanged -= handler;
        }

        _handlersAttached = false;
        // Taking these values at detach time gives AttachHandlers the baseline for its catch-up
        // comparison.
        _handledLanguage = CommonAppConfig.AppCurrentLanguage;
        _handledTheme = CommonAppConfig.AppCurrentThemeType;
    }
}
