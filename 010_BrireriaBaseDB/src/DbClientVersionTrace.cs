/*
 * Keeps a launch-by-launch trace of client version codes and database versions in the main
 * DBVersion record, and reports whether the stored trace shows a run below the highest version
 * seen. UpdateOnLaunch reads the record, computes both flags from the stored values, overwrites
 * the trace with the current values and writes it back. Only after that write does it publish the
 * flags in the two static properties. A missing record or a failed write returns a failed result
 * and leaves those properties untouched.
 */
using Brireria.Base.DB.DAL;
using Brireria.Base.DB.DAL.DBModels;
using Brireria.Base.Log;

namespace Brireria.Base.DB;

/// <summary>
/// 记录「当前运行版本」相对「历史随客户端发布的最高版本」的关系，用于识别降级试用（Downgrade-trial）。
/// 对外约定字段：MaxEverClientVersionCode、LastRunClientVersionCode、MaxEverDbVersion、LastRunDbVersion、LowerVersionSessionDetected（见 DBModels.DbVersionEntity）。
/// </summary>
public static class DbClientVersionTrace
{
	/// <summary>
	/// 本轮启动若判定为低版本会话（上次启动版本码 &lt; 历史最高版本码，且二者均为有效值），则为 true。
	/// 仅在调用一次 <see cref="UpdateOnLaunch" /> 成功后写入；可用于启动后的提示或埋点。
	/// </summary>
	public static bool LowerVersionSessionDetectedOnLaunch { get; private set; }

	/// <summary>本轮启动对 DBVersion 主库记录中数据库版本的同类判定；含义同客户端版本码，见 DBModels.DbVersionEntity.</summary>
	public static bool LowerDbVersionSessionDetectedOnLaunch { get; private set; }

	/// <summary>
	/// 从本机 DbVersion 读取主库记录，根据当前客户端版本码做低版本会话判定，并写回轨迹字段。
	/// </summary>
	/// <param name="currentClientVersionCode">当前客户端发布版本码</param>
	/// <param name="dbPath">非空则使用该 SQLite 路径创建 DAL；传 null 或空则使用默认实例</param>
	public static DbClientVersionTraceResult UpdateOnLaunch(long currentClientVersionCode, string dbPath = null)
	{
		var dal = CreateAccess(dbPath);
		var current = dal.GetMainDb();
		if (current is null)
		{
			NLogHelper.LogError(LogModuleType.Base,
							$"DbClientVersionTrace: DbVersion 主库记录不存在");
			return DbClientVersionTraceResult.Failed(currentClientVersionCode);
		}

		// Uses the values stored by the previous launch, not currentClientVersionCode, and LastRun
		// > 0 excludes the 0 default. For example, stored LastRun 100 with MaxEver 120 gives true,
		// while LastRun 0 gives false.
		var lowerByClient = current.LastRunClientVersionCode > 0 &&
											 current.LastRunClientVersionCode < current.MaxEverClientVersionCode;

		var lowerByDb = current.LastRunDbVersion > 0 &&
										current.LastRunDbVersion < current.MaxEverDbVersion;

		// Captured before the assignments below overwrite the entity, so the result can report
		// pre-write values.
		var previousLastRunClientVersionCode = current.LastRunClientVersionCode;
		var previousMaxEverClientVersionCode = current.MaxEverClientVersionCode;
		var previousLastRunDbVersion = current.LastRunDbVersion;
		var previousMaxEverDbVersion = current.MaxEverDbVersion;

		// The database's own Version feeds both db fields: MaxEverDbVersion only rises (stored 11
		// with Version 10 keeps 11), while LastRunDbVersion always becomes Version.
		var maxEverDbVersion = current.Version;

		// Keeps the highest code ever seen: stored 130 with current 100 leaves 130 and sets
		// LastRun to 100, so the next launch reads 100 < 130 and reports a lower-version session.
		current.MaxEverClientVersionCode = Math.Max(current.MaxEverClientVersionCode, currentClientVersionCode);

		current.LastRunClientVersionCode = currentClientVersionCode;

		current.MaxEverDbVersion = Math.Max(current.MaxEverDbVersion, maxEverDbVersion);

		current.LastRunDbVersion = current.Version;


		if (!dal.Update(current))
		{
			NLogHelper.LogError(LogModuleType.Base,
							$"DbClientVersionTrace: 更新版本轨迹失败");
			return DbClientVersionTraceResult.Failed(currentClientVersionCode);
		}

		// Set only after a successful write, so on failure these keep their previous values (false
		// if never set).
		LowerVersionSessionDetectedOnLaunch = lowerByClient;
		LowerDbVersionSessionDetectedOnLaunch = lowerByDb;

		NLogHelper.LogInfo(LogModuleType.Base,
						$"DbClientVersionTrace current={currentClientVersionCode} " +
						$"prevLastRun={previousLastRunClientVersionCode} prevMaxEver={previousMaxEverClientVersionCode} " +
						$"lowerVersionSession={lowerByClient}");

		return new DbClientVersionTraceResult
		{
			LowerVersionSessionDetected = lowerByClient,
			LowerDbVersionSessionDetected = lowerByDb,
			PreviousLastRunClientVersionCode = previousLastRunClientVersionCode,
			PreviousMaxEverClientVersionCode = previousMaxEverClientVersionCode,
			PreviousLastRunDbVersion = previousLastRunDbVersion,
			PreviousMaxEverDbVersion = previousMaxEverDbVersion,
			CurrentDbVersion = current.Version,
			UpdatedLastRunClientVersionCode = current.LastRunClientVersionCode,
			UpdatedMaxEverClientVersionCode = current.MaxEverClientVersionCode,
			UpdatedLastRunDbVersion = current.LastRunDbVersion,
			UpdatedMaxEverDbVersion = current.MaxEverDbVersion,
			Success = true
		};
	}

	/// <summary>
	/// A null or empty path reuses the shared Instance; any other path gets a new
	/// DbVersionDataAccess for that file.
	/// </summary>
	private static DbVersionDataAccess CreateAccess(string dbPath) =>
					string.IsNullOrEmpty(dbPath)
									? DbVersionDataAccess.Instance
									: new DbVersionDataAccess(dbPath);
}
