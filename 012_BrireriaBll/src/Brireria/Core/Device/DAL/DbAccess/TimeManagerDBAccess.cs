using Brireria.Base.DB.DAL.DapperData;
using brireria.Core.Device.DAL.DBModel;

namespace Brireria.Core.Device.DAL.DbAccess
{
    /// <summary>
    /// 自定义服务器表（customserver）：对时服务器、云服务器等
    /// </summary>
    public class TimeManagerDBAccess : DataAccessBase<CustomServerEntity>
    {
        private static readonly Lazy<TimeManagerDBAccess> _instance = new(() => new TimeManagerDBAccess());
        public static TimeManagerDBAccess Instance => _instance.Value;

        private TimeManagerDBAccess()
        {
        }

        /// <summary>
        /// 删除地址与服务器类型相同的记录
        /// </summary>
        /// <returns>是否有记录被删除</returns>
        public bool DeleteServices(CustomServerEntity server)
        {
            var address = server.Address;
            var serviceType = server.ServiceType;
            return Delete(x => x.Address == address && x.ServiceType == serviceType);
        }
    }
}
