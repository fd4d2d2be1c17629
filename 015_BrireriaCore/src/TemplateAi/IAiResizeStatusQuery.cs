/*
 * Asynchronously fetches a status snapshot for one AI resize, identified by aigcId, with
 * cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Brireria.Core.TemplateAi
{
    public interface IAiResizeStatusQuery
    {
        Task<AiResizeStatusSnapshot> QueryStatusAsync(string aigcId, CancellationToken cancellationToken);
    }
}
