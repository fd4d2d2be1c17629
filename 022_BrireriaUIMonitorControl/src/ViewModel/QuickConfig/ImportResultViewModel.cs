/*
 * Holds one row of the import progress and result list. The state fields that change during an
 * import raise PropertyChanged, while the identifying fields are plain properties set when the row
 * is built.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Brireria.Bll.Device.QuickConfig.Models;

namespace Brireria.UI.MonitorControl.ViewModel.QuickConfig;

/// <summary>
/// 导入进度/结果列表中的一行：执行中（IsInProgress），结束后显示成功或失败（ShowResult）
/// </summary>
public class ImportResultViewModel : INotifyPropertyChanged
{
    private bool _isSuccess;
    private bool _isInProgress;
    private bool _showResult;
    private string _errorMessage;
    private List<SubItemImportResult> _subItemResults;

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// 序号，从 1 起
    /// </summary>
    public int Index { get; set; }

    public string JsonKey { get; set; }

    public string DisplayName { get; set; }

    public string Description { get; set; }

    public bool IsSuccess
    {
        get => _isSuccess;
        set => Set(ref _isSuccess, value);
    }

    public bool IsInProgress
    {
        get => _isInProgress;
        set => Set(ref _isInProgress, value);
    }

    public bool ShowResult
    {
        get => _showResult;
        set => Set(ref _showResult, value);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set => Set(ref _errorMessage, value);
    }

    public List<SubItemImportResult> SubItemResults
    {
        get => _subItemResults;
        set => Set(ref _subItemResults, value);
    }

    /// <summary>
    /// Public, so callers can raise a notification for any property by name; the name defaults to
    /// the calling member.
    /// </summary>
    public void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        // Uses default equality, so for SubItemResults only a different list instance notifies;
        // changing the contents of the same list raises nothing.
        if (!EqualityComparer<T>.Default.Equals(field, value))
        {
            field = value;
            OnPropertyChanged(propertyName);
        }
    }
}
