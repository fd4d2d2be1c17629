/*
 * Exports a device's settings into one indented JSON file and imports chosen items back. Handlers
 * live in a locked list in registration order. Export walks a snapshot of that list, stores each
 * non-null handler result under its JsonKey next to header fields, and writes the file to the temp
 * folder. Import first lists which registered keys hold a JSON object in the file, then imports
 * the chosen keys one by one. Per-item exceptions become failed results, while cancellation is let
 * through.
 */
using System.IO;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Log;
using Brireria.Bll.Device.QuickConfig.Handlers;
using Brireria.Bll.Device.QuickConfig.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brireria.Bll.Device.QuickConfig
{
    /// <summary>
    /// 快速配置：把设备的各项设置导出到一个 .vnnoxbackup 文件（JSON：文件信息加上每个配置项一个 jsonKey），
    /// 再把文件中选中的配置项导入到设备。每个配置项由注册的处理器读写。
    /// </summary>
    public class QuickConfigService
    {
        public const string FileExtension = ".vnnoxbackup";
        /// <summary>
        /// Written into each export. ReadFileAsync only checks that the stored value is an integer,
        /// not that it equals this.
        /// </summary>
        public const int FileVersion = 1;
        private const string VersionKey = "fileVersion";
        private const string SnKey = "sn";
        private const string ProductNameKey = "productName";
        private const string ExportTimeKey = "exportTime";

        public static QuickConfigService Instance { get; } = new QuickConfigService();

        private readonly object _lock = new object();
        private readonly List<ConfigHandlerBase> _handlers = new List<ConfigHandlerBase>();

        private QuickConfigService()
        {
        }

        /// <summary>
        /// 注册（或替换）一个配置项的处理器；注册顺序即导出与预览的顺序
        /// </summary>
        public void Register(string jsonKey, ConfigHandlerBase handler)
        {
            lock (_lock)
            {
                // Matching uses the jsonKey argument. A match is replaced in place, so its export
                // and preview position is kept; otherwise the handler is appended.
                var index = _handlers.FindIndex(x => x.JsonKey == jsonKey);
                if (index >= 0)
                {
                    _handlers[index] = handler;
                }
                else
                {
                    _handlers.Add(handler);
                }
            }
        }

        public ConfigHandlerBase GetHandler(string jsonKey)
        {
            lock (_lock)
            {
                return _handlers.FirstOrDefault(x => x.JsonKey == jsonKey);
            }
        }

        private List<ConfigHandlerBase> Handlers()
        {
            lock (_lock)
            {
                // Returns a copy so callers can iterate and await without holding the lock, and so
                // later registrations cannot alter a running loop.
                return _handlers.ToList();
            }
        }

        /// <summary>
        /// 读出全部配置项写入临时目录下的文件，返回文件路径；一项也读不到时抛出异常
        /// </summary>
        public async Task<string> ExportAllAsync(DeviceModel device, IProgress<ConfigProgressInfo> progress, CancellationToken cancellationToken)
        {
            var handlers = Handlers();
            // Header fields sit beside the item keys at the top level. device must not be null,
            // and the time is local.
            var root = new JObject
            {
                [VersionKey] = FileVersion,
                [SnKey] = device.Sn,
                [ProductNameKey] = device.ProductName,
                [ExportTimeKey] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            };
            var exported = 0;
            for (var i = 0; i < handlers.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Reported before the handler runs. With 3 handlers the reports read 1/3, 2/3 and
                // 3/3 as each item starts, and a completed report follows the file write.
                progress?.Report(new ConfigProgressInfo { CurrentIndex = i + 1, TotalCount = handlers.Count });
                var data = await handlers[i].ExportAsync(device, cancellationToken);
                // A null result skips the item and leaves its key out of the file, so the import
                // preview will not offer it.
                if (data != null)
                {
                    root[handlers[i].JsonKey] = data;
                    exported++;
                }
            }

            // Fails only when every handler returned null or none are registered; a partial export
            // still writes a file.
            if (exported == 0)
            {
                throw new InvalidOperationException($"no configuration could be read from device {device.Sn}");
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Splitting on invalid file-name characters and rejoining with "_" replaces each one,
            // so alias "A/B" becomes "A_B". Uses the SN when there is no alias.
            var name = string.Join("_", $"{device.AliasName ?? device.Sn}".Split(Path.GetInvalidFileNameChars()));
            var filePath = Path.Combine(Path.GetTempPath(), $"{name}_{DateTime.Now:yyyyMMddHHmmss}{FileExtension}");
            await File.WriteAllTextAsync(filePath, root.ToString(Formatting.Indented), cancellationToken);
            progress?.Report(new ConfigProgressInfo { CurrentIndex = handlers.Count, TotalCount = handlers.Count, IsCompleted = true });
            return filePath;
        }

        /// <summary>
        /// 读取配置文件，列出其中有、且已注册处理器的配置项（按注册顺序）
        /// </summary>
        public async Task<List<ImportableItem>> PrepareImportItemsAsync(string filePath, DeviceModel device, IProgress<ConfigProgressInfo> progress,
            CancellationToken cancellationToken, bool isFileBeingRead = false)
        {
            var root = await ReadFileAsync(filePath, cancellationToken);
            // Order follows registration, not the file. A key whose value is not a JSON object, or
            // that has no registered handler, is left out.
            var items = Handlers().Where(h => root[h.JsonKey] is JObject).Select(h => new ImportableItem(h.Definition)).ToList();
            NLogHelper.LogInfo($"QuickConfig prepare import file={filePath} sn={device?.Sn} fileSn={root[SnKey]} items={items.Count} reading={isFileBeingRead}");
            return items;
        }

        /// <summary>
        /// 依次导入选中的配置项；每项完成后回调 itemCompleted(序号从 1 起, 总数, 结果)。
        /// 文件中没有或未注册处理器的项记为失败
        /// </summary>
        public async Task<List<ImportResult>> ImportAllAsync(DeviceModel device, string filePath, List<string> jsonKeys,
            IProgress<ConfigProgressInfo> progress, Action<int, int, ImportResult> itemCompleted, CancellationToken cancellationToken)
        {
            var root = await ReadFileAsync(filePath, cancellationToken);
            var results = new List<ImportResult>();
            // Keys are imported in the given order with one result each; a repeated key is
            // imported twice.
            for (var i = 0; i < jsonKeys.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new ConfigProgressInfo { CurrentIndex = i + 1, TotalCount = jsonKeys.Count });
                var handler = GetHandler(jsonKeys[i]);
                ImportResult result;
                // An unknown key, or a value that is not a JSON object, becomes a failed result
                // without touching the device.
                if (handler == null || root[jsonKeys[i]] is not JObject data)
                {
                    result = new ImportResult { JsonKey = jsonKeys[i], IsSuccess = false };
                }
                else
                {
                    try
                    {
                        result = await handler.ImportAsync(device, data, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so the whole import stops, instead of being
                        // recorded as one failed item.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other exception fails only this item, and the loop moves on to the
                        // next key.
                        NLogHelper.LogError($"QuickConfig import {jsonKeys[i]} failed sn={device?.Sn}", ex);
                        result = new ImportResult { JsonKey = jsonKeys[i], IsSuccess = false };
                    }
                }

                results.Add(result);
                // Called after each item with the 1-based index and the total, for example (2, 5,
                // result) for the second of five.
                itemCompleted?.Invoke(i + 1, jsonKeys.Count, result);
            }

            return results;
        }

        private static async Task<JObject> ReadFileAsync(string filePath, CancellationToken cancellationToken)
        {
            var root = JObject.Parse(await File.ReadAllTextAsync(filePath, cancellationToken));
            // JObject.Parse already rejects text that is not a JSON object. A missing fileVersion
            // yields null and fails this check as well.
            if (root[VersionKey]?.Type != JTokenType.Integer)
            {
                throw new InvalidDataException($"not a quick configuration file: {filePath}");
            }

            return root;
        }
    }
}
