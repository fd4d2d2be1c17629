/*
 * Keeps, for each list key (an IndexFrom plus a list id), an ordered list of page entries. Each
 * entry holds either no load or a CancellationTokenSource for a running load. Every public method
 * takes the one lock and reaches its list through List, so calls from different threads run one at
 * a time.
 */
using Brireria.Base.Const;

namespace Brireria.Base.ComBLL.File;

/// <summary>
/// 按列表（节目）记下各页的文件加载：页的顺序与正在进行的加载。新增页没有加载（空记录），复制出的页要加载源页的文件。
/// </summary>
public sealed class LoadController
{
    public static LoadController Instance { get; } = new();

    private readonly object _gate = new();
    private readonly Dictionary<(IndexFrom, string), List<LoadFileEntry>> _lists = new();

    private LoadController()
    {
    }

    /// <summary>在 index 处记下一页（没有加载）；index 超出范围时记在末尾。</summary>
    public void AddNullMulityLoadFile(IndexFrom from, string listUuid, Guid pageUuid, int index)
    {
        lock (_gate)
        {
            var list = List(from, listUuid);
            // Clamp keeps the insert in range: with 3 entries, index 7 becomes 3 (an append) and
            // -2 becomes 0.
            list.Insert(Math.Clamp(index, 0, list.Count), new LoadFileEntry(pageUuid, null));
        }
    }

    /// <summary>在末尾记下一页，其文件正在加载（可由 <see cref="CancelAll"/> 取消）。</summary>
    public void AddMulityLoadFile(IndexFrom from, string listUuid, Guid pageUuid)
    {
        lock (_gate)
        {
            List(from, listUuid).Add(new LoadFileEntry(pageUuid, new CancellationTokenSource()));
        }
    }

    /// <summary>去掉一页的记录并取消其加载；没有这页时返回 false。</summary>
    public bool RemoveMulityLoadFile(IndexFrom from, string listUuid, Guid pageUuid, out LoadFileEntry removed)
    {
        lock (_gate)
        {
            var list = List(from, listUuid);
            // Only the first entry for the page is removed; a duplicate entry for the same page
            // stays.
            removed = list.FirstOrDefault(e => e.PageUuid == pageUuid);
            if (removed == null)
            {
                return false;
            }

            list.Remove(removed);
            removed.Loading?.Cancel();
            return true;
        }
    }

    /// <summary>该页的文件是否还在加载。</summary>
    public bool IsLoading(IndexFrom from, string listUuid, Guid pageUuid)
    {
        lock (_gate)
        {
            // An entry with no source, or with a source already cancelled, counts as not loading,
            // so after CancelAll this returns false.
            return List(from, listUuid).Any(e => e.PageUuid == pageUuid && e.Loading is { IsCancellationRequested: false });
        }
    }

    /// <summary>取消所有正在进行的加载（记录保留）。</summary>
    public void CancelAll()
    {
        lock (_gate)
        {
            foreach (var entry in _lists.Values.SelectMany(list => list))
            {
                entry.Loading?.Cancel();
            }
        }
    }

    private List<LoadFileEntry> List(IndexFrom from, string listUuid)
    {
        // A null list id shares the empty-string list. Looking up a key not seen before adds an
        // empty list for it, even when the caller is IsLoading.
        var key = (from, listUuid ?? string.Empty);
        if (!_lists.TryGetValue(key, out var list))
        {
            list = new List<LoadFileEntry>();
            _lists[key] = list;
        }

        return list;
    }
}
