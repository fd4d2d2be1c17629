/*
 * Keeps a string-to-string store per file name, loaded from a JSON file whose path comes from that
 * name and "SpConfig", and rewritten whole on each change. GetInstance hands back one shared
 * instance per file name. Reads come from the in-memory ConcurrentDictionary; SetValue and
 * RemoveValue change memory first and save on a background task, while SetValueSync saves on the
 * calling thread. The lock keeps two saves from writing the file at once.
 */
using System.Collections.Concurrent;
using Config;
using Brireria.Base.Log;

namespace Brireria.Base.Utils.Helper;

public class SharePreference
{
    private readonly ConcurrentDictionary<string, string> _keyValueDic = new();
    private readonly object _locker = new();
    protected SharePreference(string fileName)
    {
        _filePath = Config.CommonFolderHelper.GetConfigPath(fileName, "SpConfig");
        InitData();
    }

    private readonly string _filePath = "";

    #region 静态方法

    /// <summary>
    /// SharePreference 共享上下文
    /// </summary>
    /// <param name="fileName">需要指定文件的名称防止冲突 建议枚举值处理</param>
    public static SharePreference GetInstance(string fileName = "EvtavoSharePreference.json")
        => _instances.GetOrAdd(fileName, key => new SharePreference(key));


    private bool Save()
    {
        lock (_locker)
        {
            // Serializing inside the lock means each save writes the whole store as it is when
            // that save takes the lock, so the last save to run decides the file.
            var str = Newtonsoft.Json.JsonConvert.SerializeObject(_keyValueDic);
            FileManager.WriteToFile(_filePath, str);
        }

        return true;
    }
    #endregion

    #region 操作
    public void SetValue(string key, string value)
    {
        _keyValueDic[key] = value;
        TaskAsyncHelper.Run(Save);
    }

    public void SetValueSync(string key, string value)
    {
        _keyValueDic[key] = value;
        Save();
    }

    public void RemoveValue(string key)
    {
        _keyValueDic.TryRemove(key, out _);
        TaskAsyncHelper.Run(Save);
    }

    public string GetValue(string key)
    {
        // An absent key and a stored empty string both give string.Empty; TryGetValue tells them
        // apart.
        if (_keyValueDic.TryGetValue(key, out var value)) return value;
        return string.Empty;
    }

    public bool TryGetValue(string key, out string value)
    {
        return _keyValueDic.TryGetValue(key, out value);
    }
    #endregion

    #region 其它方法

    /// <summary>
    /// 初始化Sp的所有数据
    /// </summary>
    private void InitData()
    {
        try
        {
            NLogHelper.LogInfo(LogModuleType.SharedPreferences, "开始初始化数据InitData");
            // A null result or any exception leaves the store empty; the error is only logged.
            var dic = FileManager.ObjectFromFilePath<Dictionary<string, string>>(_filePath);

            if (dic != null)
            {
                foreach (var keyValuePair in dic)
                {
                    _keyValueDic.TryAdd(keyValuePair.Key, keyValuePair.Value);
                    NLogHelper.LogDebug(LogModuleType.SharedPreferences,
                        $@"初始化数据InitData key={keyValuePair.Key}, value={keyValuePair.Value}");
                }
            }

            NLogHelper.LogInfo(LogModuleType.SharedPreferences, "结束初始化数据InitData");
        }
        catch (Exception e)
        {
            NLogHelper.LogError(LogModuleType.ExceptionHandling, $"SharePreference init error", e);
        }
    }


    /// <summary>
    /// GetOrAdd may run the constructor more than once under a race, but only one instance is kept
    /// per name.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SharePreference> _instances = new();

    /// <summary>
    /// 获取所有的kv 慎用
    /// </summary>
    public Dictionary<string, string> GetAllKeyValue()
    {
        // A copy, so later changes to the store do not show in it.
        return new Dictionary<string, string>(_keyValueDic);
    }
    #endregion
}
