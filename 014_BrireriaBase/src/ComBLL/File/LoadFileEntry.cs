namespace Brireria.Base.ComBLL.File;

/// <summary>一页的加载记录；Loading 为空表示没有加载。</summary>
public sealed record LoadFileEntry(Guid PageUuid, CancellationTokenSource Loading);
