/*
 * Checks whether a local UDP or TCP port is taken by querying the system's active listener tables
 * through IPGlobalProperties, and logs any hit. The two checks differ in which listeners count and
 * in how they treat errors, so their results are not interchangeable.
 */
using Brireria.Base.Log;
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace Brireria.Base.Utils.Helper
{
    public static class NetworkHelper
    {
        /// <summary>
        /// 检查UDP端口是否被占用
        /// </summary>
        /// <param name="port">要检查的端口号</param>
        /// <returns>true-端口被占用或出错，false-端口未被占用</returns>
        public static bool IsUdpPortInUse(int port)
        {
            if (port == 0) return false; // 0表示随机分配，肯定不被占用
            
            try
            {
                IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
                
                // 获取所有活动的UDP端点
                var activeUdpListeners = ipGlobalProperties.GetActiveUdpListeners();
                
                // 检查是否有端点使用了指定端口
                var usedEndpoint = activeUdpListeners.FirstOrDefault(endpoint => endpoint.Port == port);
                
                // Any UDP listener on the port counts, whatever address it is bound to.
                if (usedEndpoint != null)
                {
                    NLogHelper.LogInfo(LogModuleType.LogServer, $"IsUdpPortInUse 端口 {usedEndpoint.Address}:{port} 已被占用");
                }
                
                return usedEndpoint != null;
            }
            catch (Exception ex)
            {
                // A failed query is logged and then reported as in use by the return below.
                NLogHelper.LogError(LogModuleType.LogServer, "IsUdpPortInUse Exception", ex);
            }
            
            // 发生异常时保守返回true，避免混淆
            return true;
        }
        
        /// <summary>
        /// 检查TCP端口是否被占用
        /// </summary>
        /// <param name="port">要检查的端口号</param>
        /// <returns>true-端口被占用，false-端口未被占用或出错</returns>
        public static bool IsTcpPortInUse(int port)
        {
            if (port == 0) return false; // 0表示随机分配，肯定不被占用
            
            try
            {
                // Each call reads the listener tables afresh, so the result reflects only the
                // moment of the query.
                IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
                
                // 获取所有活动的TCP监听端点
                var activeTcpListeners = ipGlobalProperties.GetActiveTcpListeners();
                
                // 检查是否有端点使用了指定端口
                var usedEndpoint = activeTcpListeners.FirstOrDefault(endpoint => 
                    endpoint.Port == port && 
                    (endpoint.Address.Equals(IPAddress.Any) || endpoint.Address.Equals(IPAddress.IPv6Any)));
                
                if (usedEndpoint != null)
                {
                    NLogHelper.LogInfo($"IsTcpPortInUse 端口 {usedEndpoint.Address}:{port} 已被占用（绑定到所有接口）");
                }
                
                return usedEndpoint != null;
            }
            catch (Exception ex)
            {
                // Unlike the UDP check, a failed query is logged and reported as not in use.
                NLogHelper.LogError($"IsTcpPortInUse Exception: {ex.Message}", ex);
            }
            
            // 发生异常时保守返回false
            return false;
        }
    }
}
