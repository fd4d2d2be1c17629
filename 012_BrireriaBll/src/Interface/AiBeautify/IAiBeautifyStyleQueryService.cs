using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Brireria.Core.AiCommon.Error;

namespace Brireria.Bll.Interface.AiBeautify
{
    /// <summary>
    /// 美化风格 / 构图清单查询
    /// </summary>
    public interface IAiBeautifyStyleQueryService
    {
        Task<(IReadOnlyList<AiBeautifyStyleDto> Styles, IReadOnlyList<AiBeautifyStyleDto> Compositions, AiCommonErrorDto? Error)> GetAsync(
            CancellationToken cancellationToken = default);
    }
}
