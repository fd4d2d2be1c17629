using System.Data;
using Brireria.Base.DB.DAL;
using Brireria.Base.DB.DAL.Upgrade;

namespace Brireria.Base.DB.UpgradeTask
{
	/// <summary>
	/// DB 版本 5 → 6：
	/// 为 MediaStore 表新增 IsAiGenerated INTEGER NOT NULL DEFAULT 0 字段（「是否为AI生成」）。
	/// </summary>
	public class UpgradeTaskFrom5To6 : AbsDbUpgradeTask
	{
		public override void Upgrade(IDbConnection connection)
		{
			// Existing rows get 0, since NOT NULL on ADD COLUMN needs a default.
			Execute(connection, "ALTER TABLE `mediastore` ADD COLUMN `IsAiGenerated` INTEGER NOT NULL DEFAULT 0;");
		}
	}
}
