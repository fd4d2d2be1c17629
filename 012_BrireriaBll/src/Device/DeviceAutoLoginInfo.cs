/*
 * Tracks one device's auto-login state: current status, login time, the last failing IP, whether
 * the failure happened during a same-IP conflict, and a completion source plus keyed callbacks for
 * awaiting the outcome.
 */
using brireria.Core.Device.Control.Auth;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Brireria.Bll.Device
{
    class DeviceAutoLoginInfo
    {
        public DeviceAutoLoginStatus LoginStatus { get; set; }
        public DateTime? LoginTime { get; set; }
        public string LastFailedLoginIp { get; set; }
        public bool FailedDuringSameIpConflict { get; set; }

        /// <summary>
        /// Continuations run asynchronously, so whoever sets the result does not execute awaiting
        /// code inline.
        /// </summary>
        public TaskCompletionSource<ConnectResult> LoginResult { get; } = new TaskCompletionSource<ConnectResult>(TaskCreationOptions.RunContinuationsAsynchronously);

        public ConcurrentDictionary<string, Action<bool>> LoginCallbackDic = new ConcurrentDictionary<string, Action<bool>>();

    }
}
