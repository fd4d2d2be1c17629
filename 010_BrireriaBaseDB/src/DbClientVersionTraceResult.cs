/*
 * Snapshot returned by DbClientVersionTrace.UpdateOnLaunch, holding the detection flags and the
 * trace fields before and after the write. Its init-only properties are filled once by an object
 * initializer.
 */
namespace Brireria.Base.DB;

/// <summary>
/// <see cref="DbClientVersionTrace.UpdateOnLaunch" /> 的返回快照（本轮启动判定与新写入的轨迹字段）。
/// </summary>
public sealed class DbClientVersionTraceResult
{
	public bool Success { get; init; }

	/// <summary>上一轮（写库前）LastRunClientVersionCode &lt; MaxEverClientVersionCode，且二者均 &gt; 0，则为 true。</summary>
	public bool LowerVersionSessionDetected { get; init; }
	
	/// <summary>上一轮（写库前）LastRunDbVersion &lt; MaxEverDbVersion，且二者均为有效值（&gt; 0），则为 true。</summary>
	public bool LowerDbVersionSessionDetected { get; init; }

	public long PreviousLastRunClientVersionCode { get; init; }

	public long PreviousMaxEverClientVersionCode { get; init; }

	public int PreviousLastRunDbVersion { get; init; }

	public int PreviousMaxEverDbVersion { get; init; }

	public int CurrentDbVersion { get; init; }

	public long UpdatedLastRunClientVersionCode { get; init; }

	public long UpdatedMaxEverClientVersionCode { get; init; }

	public int UpdatedLastRunDbVersion { get; init; }

	public int UpdatedMaxEverDbVersion { get; init; }

	/// <summary>
	/// Every field except Success and UpdatedLastRunClientVersionCode stays at its default, so the
	/// flags read false and the previous and db values read 0.
	/// </summary>
	public static DbClientVersionTraceResult Failed(long currentClientVersionCode) =>
					new()
					{
						Success = false,
						UpdatedLastRunClientVersionCode = currentClientVersionCode
					};
}
