/*
 * Awaits an AI resize, given its aigcId and SSE URL, until it reaches a terminal state; headers
 * and progress reporter may be null, and a token allows cancellation.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Brireria.Core.TemplateAi
{
    public interface IAiResizeWaitCore
    {
        Task<AiResizeWaitResult> WaitUntilTerminalAsync(string aigcId, string sseUrl, IReadOnlyDictionary<string, string>? sseHeaders, IProgress<AiResizeStepProgress>? progress, CancellationToken cancellationToken);
    }
}
