/*
 * Upgrade manager for the database that targets version 11 and registers one upgrade step per
 * version from 0 up to it. The constructor reads the stored version before registering steps, and
 * the lazily created singleton means this happens once per process.
 */
using Brireria.Base.DB.UpgradeTask;

using Brireria.Base.DB.DAL;
using Brireria.Base.DB.DAL.Upgrade;
using Brireria.Base.Log;

namespace Brireria.Base.DB
{
    public class NvDbManager : DbUpgradeHelper
    {
        #region 字段

        private static readonly object Lock = new object();
        private static NvDbManager _instance;

        /// <summary>
        /// 是否是首次创建数据库
        /// </summary>
        public bool IsFirstInit => _oldDbVersion == 0;

        /// <summary>
        /// 打开升级前的旧版本数据库
        /// </summary>
        private readonly int _oldDbVersion;

        /// <summary>
        /// 本次打开的新数据库版本
        /// </summary>
        private const int NewDbVersion = 11;
        #endregion

        /// <summary>
        /// 私有构造函数，添加数据库升级实现
        /// </summary>
        private NvDbManager() : base(NewDbVersion)
        {
            // Read in the constructor, so IsFirstInit reflects the version found when the
            // singleton was first created; 0 means no prior database.
            _oldDbVersion = GetLastVersion();
            AddUpgradeTask(0, 1, new UpgradeTaskFrom0To1());
            AddUpgradeTask(1, 2, new UpgradeTaskFrom1To2());
            AddUpgradeTask(2, 3, new UpgradeTaskFrom2To3());
            AddUpgradeTask(3, 4, new UpgradeTaskFrom3To4());
            AddUpgradeTask(4, 5, new UpgradeTaskFrom4To5());
            AddUpgradeTask(5, 6, new UpgradeTaskFrom5To6());
            AddUpgradeTask(6, 7, new UpgradeTaskFrom6To7());
            AddUpgradeTask(7, 8, new UpgradeTaskFrom7To8());
            AddUpgradeTask(8, 9, new UpgradeTaskFrom8To9());
            AddUpgradeTask(9, 10, new UpgradeTaskFrom9To10());
            // The last step targets NewDbVersion, so the steps run contiguously from 0 to 11, each
            // starting where the previous one ends.
            AddUpgradeTask(10, NewDbVersion, new UpgradeTaskFrom10To11());
        }

        /// <summary>
        /// 单例
        /// </summary>
        public static NvDbManager Instance
        {
            get
            {
                // The unlocked read skips locking once the instance exists, and the re-check
                // inside the lock stops two threads that both passed this check from constructing
                // two instances.
                if (_instance != null)
                    return _instance;

                lock (Lock)
                {
                    if (_instance == null)
                        _instance = new NvDbManager();
                }

                return _instance;
            }
        }
    }
}
