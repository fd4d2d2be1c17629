/*
 * An immutable outcome of one export: its status, an optional message and an optional error code.
 */
using Brireria.Bll.ProgramScheduleCommon;

namespace Brireria.UI.Common.Helper;

public readonly record struct SingleExportResult(
    SingleExportStatus Status,
    string? Error,
    ExportErrorCode? ErrorCode = null);
