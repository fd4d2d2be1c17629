/*
 * Holds one row of the screen-config port view: a master port and a backup port, each with a link
 * flag and a selection flag, plus the master port's load. Every property goes through SetProperty,
 * so a bound row updates in place when any single value is changed. The master and backup
 * selections are separate flags, so each half of a row can be selected on its own.
 */
using Brireria.Base.Uitls.Models;

namespace Brireria.UI.MonitorControl.Models
{
    /// <summary>
    /// 配屏页的一行网口：主口及其备份口（端口号从 1 开始）、链路状态、选中状态与带载百分比
    /// </summary>
    public class PortUIMode : ViewModelBase
    {
        private int _masterPortInt;
        private int _slavePortInt;
        private bool _masterLinkEnable;
        private bool _slaveLinkEnable;
        private bool _haveSlavePort;
        private bool _isMasterSelected;
        private bool _isSlaveSelected;
        private double _portLoadPercent;

        public int MasterPortInt
        {
            get => _masterPortInt;
            set => SetProperty(ref _masterPortInt, value);
        }

        public int SlavePortInt
        {
            get => _slavePortInt;
            set => SetProperty(ref _slavePortInt, value);
        }

        public bool MasterLinkEnable
        {
            get => _masterLinkEnable;
            set => SetProperty(ref _masterLinkEnable, value);
        }

        public bool SlaveLinkEnable
        {
            get => _slaveLinkEnable;
            set => SetProperty(ref _slaveLinkEnable, value);
        }

        /// <summary>
        /// 是否带备份口
        /// </summary>
        public bool HaveSlavePort
        {
            get => _haveSlavePort;
            set => SetProperty(ref _haveSlavePort, value);
        }

        public bool IsMasterSelected
        {
            get => _isMasterSelected;
            set => SetProperty(ref _isMasterSelected, value);
        }

        public bool IsSlaveSelected
        {
            get => _isSlaveSelected;
            set => SetProperty(ref _isSlaveSelected, value);
        }

        /// <summary>
        /// 主口带载百分比（一位小数）
        /// </summary>
        public double PortLoadPercent
        {
            // Holds a percentage such as 87.5, not a 0–1 rate, so a rate from a load calculation
            // has to be multiplied by 100 before it is stored here.
            get => _portLoadPercent;
            set => SetProperty(ref _portLoadPercent, value);
        }
    }
}
