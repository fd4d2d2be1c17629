/*
 * Builds the version-1 schema from a set of SQL constants, one CREATE TABLE IF NOT EXISTS each,
 * which Upgrade runs in sequence on the given connection. Every table has a State column
 * defaulting to 1, plus CreatedTime and UpdateTime columns defaulting to SQLite's
 * CURRENT_TIMESTAMP, which is UTC text of the form YYYY-MM-DD HH:MM:SS. Because each statement is
 * IF NOT EXISTS, a table that already exists keeps its current columns rather than being
 * redefined.
 */
using System.Data;

using System.Data.SQLite;
using Brireria.Base.DB.DAL;
using Brireria.Base.DB.DAL.Upgrade;
using Brireria.Base.DB.DAL.DBModels;

namespace Brireria.Base.DB.UpgradeTask
{
	/// <summary>
	/// DB 版本 0 → 1：
	/// 创建初始表结构（版本、设备分组、设备、设备能力、节目、排程、任务中心、媒体库、自定义服务器及排程-节目关系表）。
	/// </summary>
	public class UpgradeTaskFrom0To1 : AbsDbUpgradeTask
	{
		/// <summary>
		/// One row per database name, and Version is the value the upgrade chain tracks. The 8→9
		/// step adds the four trace columns that DbClientVersionTrace reads and writes; it names
		/// the table `DbVersion`, which still matches because SQLite table names are
		/// case-insensitive.
		/// </summary>
		private const string CreateVersionTableSql = @"
        CREATE TABLE IF NOT EXISTS DBVersion (
            `DbName` TEXT NOT NULL PRIMARY KEY,
            `Version` INTEGER NOT NULL DEFAULT 0,
            `State` INTEGER NOT NULL DEFAULT 1,
            `CreatedTime` DATETIME DEFAULT CURRENT_TIMESTAMP,
            `UpdateTime` DATETIME DEFAULT CURRENT_TIMESTAMP
        );
    ";
		/// <summary>
		/// `int` and `INTEGER` both take INTEGER affinity in SQLite, so the mixed spellings here
		/// store values the same way.
		/// </summary>
		private const string CreateDeviceGroupTableSql = @"
       CREATE TABLE IF NOT EXISTS devicegroupmodel (
            `Id`  TEXT NOT NULL PRIMARY KEY,
            `Pid`  TEXT,
            `Name`  TEXT,
            `Level`  int,
            `Expand`  INTEGER,
            `OrderIndex`  int,
            `GroupType`  INTEGER NOT NULL DEFAULT 0,
            `State` INTEGER NOT NULL DEFAULT 1,
            `CreatedTime` DATETIME DEFAULT CURRENT_TIMESTAMP,
            `UpdateTime` DATETIME DEFAULT CURRENT_TIMESTAMP
           )";
		/// <summary>
		/// Keyed by Sn, so a device appears at most once. Later tables such as deviceextension and
		/// DeviceRelatedPrograms also carry an Sn column.
		/// </summary>
		private const string CreateDeviceModelTableSql = @"
      CREATE TABLE IF NOT EXISTS devicemodel (
            `Sn`  TEXT NOT NULL PRIMARY KEY ,
            `ProductName`  TEXT,
            `Platform`  TEXT,
            `AliasName`  TEXT,
            `Token`  TEXT,
            `IpAddress`  TEXT,
            `Width`  INTEGER,
            `Height`  INTEGER,
            `Key`  TEXT,
            `SyssetFtpPort`  INTEGER,
            `SyssetTcpPort`  INTEGER,
            `FtpPort`  INTEGER,
            `TcpPort`  INTEGER,
            `ModelId`  INTEGER,
            `TerminalEntrancePortHttps`  INTEGER,
            `TerminalEntrancePortWebSocket`  INTEGER,
            `Privacy`  INTEGER,
            `Password`  TEXT,
            `TimeOfDiscovery`  TEXT,
            `DeviceGroupId`  TEXT,
            `OrderIndex`  INTEGER,
            `IsAppointIp`  INTEGER,
            `uuid` TEXT,
            `State` INTEGER NOT NULL DEFAULT 1,
            `CreatedTime` DATETIME DEFAULT CURRENT_TIMESTAMP,
            `UpdateTime` DATETIME DEFAULT CURRENT_TIMESTAMP,
            `AutoLogin`  INTEGER,
            `DeviceType`  INTEGER,
            `DisplayWidth`  INTEGER,
            `DisplayHeight`  INTEGER,
            `MaxWidth`  INTEGER
            )
    ";
		/// <summary>
		/// Also keyed by Sn, giving at most one capabilities row per device, with capabilities and
		/// version data stored as JSON text.
		/// </summary>
		private const string CreateDeviceCapabilitiesTableSql = @"
      CREATE TABLE  IF NOT EXISTS `devicecapabilities` (
            `Sn`  TEXT NOT NULL PRIMARY KEY,
            `CapabilitiesJson`  TEXT,
            `VersionJson`  TEXT,
            `uuid` TEXT,
            `State` INTEGER NOT NULL DEFAULT 1,
            `CreatedTime`  DATETIME DEFAULT CURRENT_TIMESTAMP,
            `UpdateTime`  DATETIME DEFAULT CURRENT_TIMESTAMP
            )
    ";
		/// <summary>
		/// NUMBER is not a SQLite type name, so the affinity rules give it NUMERIC affinity.
		/// VARCHAR(50) gets TEXT affinity and its length is not enforced. The 6→7 and 7→8 steps add
		/// TotalDuration and JTProgramId to this table.
		/// </summary>
		private const string CreatePlaylistTableSql = @"
    CREATE TABLE IF NOT EXISTS `playlist` (
        `uuid` text NOT NULL PRIMARY KEY,
        `CreatedTime`  DATETIME DEFAULT CURRENT_TIMESTAMP,
        `UpdateTime`  DATETIME DEFAULT CURRENT_TIMESTAMP,
        `State` INTEGER NOT NULL DEFAULT 1,
        `name` TEXT,
        `pickPolicy` VARCHAR(50),
        `sceneItems` TEXT,
        `thumbpath` TEXT,
        `width` NUMBER,
        `height` NUMBER,
        `desc` TEXT,
        `ownfilesize` NUMBER,
        `ProgramModel` INTEGER,
        `risplayScreen` TEXT,
        `Series` TEXT,
        `playlistJson` TEXT,
        `equipment` TEXT,
        `ProgramType` INTEGER,
        `Importing` INTEGER
        )
    ";
		/// <summary>
		/// width, height and FileSize use NUMBER and therefore NUMERIC affinity, as in playlist.
		/// </summary>
		private const string CreateScheduleTableSql = @"
    CREATE TABLE IF NOT EXISTS `schedule` (
        `uuid` text NOT NULL PRIMARY KEY,
        `CreatedTime`  DATETIME DEFAULT CURRENT_TIMESTAMP,
        `UpdateTime`  DATETIME DEFAULT CURRENT_TIMESTAMP,
        `State` INTEGER NOT NULL DEFAULT 1,
        `name` TEXT,
        `width` NUMBER,
        `FileSize` NUMBER,
        `height` NUMBER,
        `DeviceSn` TEXT,
        `Series` TEXT,
        `equipment` TEXT,
        `remark` TEXT,
        `isGesket` TEXT
        )
    ";
		/// <summary>
		/// The 3→4 step adds a BatchId column here. TaskTime is declared DATETIME, which SQLite
		/// stores with NUMERIC affinity.
		/// </summary>
		private const string CreateTaskCenterTableSql = @"
    CREATE TABLE IF NOT EXISTS `taskcenter` (
      `uuid` TEXT NOT NULL PRIMARY KEY,
      `CreatedTime`  DATETIME DEFAULT CURRENT_TIMESTAMP,
      `UpdateTime`  DATETIME DEFAULT CURRENT_TIMESTAMP,
      `State` INTEGER NOT NULL DEFAULT 1,
      `tasktype` INTEGER,
      `TaskContent` TEXT,
      `DeviceSn` TEXT,
      `DeviceName` TEXT,
      `TaskName` TEXT,
      `TaskTime` DATETIME,
      `TaskStatus` INTEGER,
      `TaskFailedReason` TEXT,
      `TaskProgress` INTEGER)
    ";
		/// <summary>
		/// Queries must use the column name duraion exactly as spelled here. The 5→6 step adds
		/// IsAiGenerated to this table.
		/// </summary>
		private const string CreateMediaStoreTableSql = @"
    CREATE TABLE IF NOT EXISTS `mediastore` (
      `uuid` TEXT NOT NULL PRIMARY KEY,
      `CreatedTime`  DATETIME DEFAULT CURRENT_TIMESTAMP,
      `UpdateTime`  DATETIME DEFAULT CURRENT_TIMESTAMP,
      `LastWriteTime`  DATETIME DEFAULT CURRENT_TIMESTAMP,
      `State` INTEGER NOT NULL DEFAULT 1,
      `name` TEXT,
      `mediatype` TEXT,
      `filepath` TEXT,
      `thumbpath` TEXT,
      `filesize` NUMERIC,
      `duraion` NUMERIC,
      `width` INTEGER,
      `height` INTEGER,
      `md5` TEXT,
      `extraJson` TEXT)
    ";
		/// <summary>
		/// The address column alone is the primary key, so an address can appear only once. The 4→5
		/// step rebuilds this table with an Id key and a unique (Address, ServiceType) index, and
		/// does not copy the type column.
		/// </summary>
		private const string CreateCustomerServerTableSql = @"
    CREATE TABLE IF NOT EXISTS `customserver` (
      `State` INTEGER NOT NULL DEFAULT 1,
      `type` INTEGER NOT NULL DEFAULT 1,
      `address` TEXT NOT NULL PRIMARY KEY,
      `CreatedTime`  DATETIME DEFAULT CURRENT_TIMESTAMP,
      `UpdateTime`  DATETIME DEFAULT CURRENT_TIMESTAMP)
    ";
		/// <summary>
		/// The primary key is uuid rather than the schedule and playlist pair, so the same pair may
		/// occur in several rows, each with its own constraint columns.
		/// </summary>
		private const string CreateschedulePlaylistRelationSql = @"
    CREATE TABLE IF NOT EXISTS 'Schedule2Playlist' (
      `uuid` TEXT NOT NULL PRIMARY KEY,
      `CreatedTime`  DATETIME DEFAULT CURRENT_TIMESTAMP,
      `UpdateTime`  DATETIME DEFAULT CURRENT_TIMESTAMP,
      `State` INTEGER NOT NULL DEFAULT 1,
      `ScheduleUuid` text NOT NULL,
      `PlaylistUuid` text NOT NULL,
      `ConstraintName` TEXT,
      `ConstraintDuration` integer,
      `ConstraintRepeatCount` integer,
      `ConstraintPriority` integer,
      `ConstraintStartTime` text,
      `ConstraintCron` TEXT,
      `ConstraintEndTime` text,
      `ConstraintIsCheckAllDay` INTEGER,
      `ConstraintRules` TEXT,
      `ConstraintEditTag` TEXT
    )";
		/// <summary>
		/// 创建初始表结构
		/// </summary>
		/// <param name="connection">数据库连接</param>
		public override void Upgrade(IDbConnection connection)
		{
			// Each call runs one statement; no statement references another table, so the order
			// carries no dependency.
			Execute(connection, CreateVersionTableSql);
			Execute(connection, CreateDeviceGroupTableSql);
			Execute(connection, CreateDeviceModelTableSql);
			Execute(connection, CreateDeviceCapabilitiesTableSql);
			Execute(connection, CreatePlaylistTableSql);
			Execute(connection, CreateScheduleTableSql);
			Execute(connection, CreateTaskCenterTableSql);
			Execute(connection, CreateMediaStoreTableSql);
			Execute(connection, CreateCustomerServerTableSql);
			Execute(connection, CreateschedulePlaylistRelationSql);
		}

	}
}
