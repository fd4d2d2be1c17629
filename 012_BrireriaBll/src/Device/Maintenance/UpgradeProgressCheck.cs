/*
 * Runs OTA upgrade-state queries for all devices through one process-wide queue. Callers add a
 * repository and a callback. A single background task started by the private constructor takes the
 * items in arrival order and calls GetUpgradeState on each. Each exception is logged, so one
 * failing item does not stop the rest.
 */
using Brireria.Core.Device.Control.Upgrade.Online;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Model.Upgrade;
using Brireria.Base.Log;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Brireria.Bll.Device.Maintenance
{
    public class UpgradeProgressCheck
    {
        public static UpgradeProgressCheck Instance
        {
            get
            {
                // Double-checked locking makes concurrent first calls create one instance, and so
                // start only one consumer task.
                if (_upgradeProgressCheck == null) lock (syncRoot) { if (_upgradeProgressCheck == null) _upgradeProgressCheck = new UpgradeProgressCheck(); }
                return _upgradeProgressCheck;
            }
        }

        private static UpgradeProgressCheck _upgradeProgressCheck = null;

        private static readonly object syncRoot = new object();

        /// <summary>
        /// The queue has no upper bound, so adding never waits for the consumer.
        /// </summary>
        private readonly BlockingCollection<CheckUpgradeProgressTask> _requestQueue;

        struct CheckUpgradeProgressTask
        {
            public IOtaUpgradeRespository Repository { get; set; }

            public Action<ResultData<OtaUpgradeState>> UpgradeCallback { get; set; }

            public CheckUpgradeProgressTask(IOtaUpgradeRespository repository, Action<ResultData<OtaUpgradeState>> upgradeCallback)
            {
                this.Repository = repository;
                this.UpgradeCallback = upgradeCallback;
            }
        }

        private UpgradeProgressCheck()
        {
            _requestQueue = new BlockingCollection<CheckUpgradeProgressTask>();
            // The consumer runs for the life of the instance; GetConsumingEnumerable blocks while
            // the queue is empty.
            Task.Run(OnUpgradeProgressCheck);
        }
        ~UpgradeProgressCheck()
        {
            _requestQueue?.Dispose();
        }

        public void AddUpgradeProgressCheckTask(IOtaUpgradeRespository iOtaUpgradeRespository, Action<ResultData<OtaUpgradeState>> upgradeCallback)
        {
            _requestQueue.TryAdd(new CheckUpgradeProgressTask(iOtaUpgradeRespository, upgradeCallback));
        }

        public void OnUpgradeProgressCheck()
        {
            try
            {
                foreach (var task in _requestQueue.GetConsumingEnumerable())
                {
                    try
                    {
                        task.Repository.GetUpgradeState(task.UpgradeCallback);
                    }
                    catch (OperationCanceledException oex)
                    {
                        NLogHelper.LogError("OperationCanceledException:", oex);
                    }
                    catch (Exception ex)
                    {
                        NLogHelper.LogError("Exception:", ex);
                    }
                }
            }
            catch (Exception e)
            {
                // Reached only if the enumeration itself throws, for example after the queue is
                // disposed. The consumer then stops and later tasks are never processed.
                NLogHelper.LogError("GetUpgradeState", e);
            }
        }
    }
}
