/*
 * Holds one cabinet's placement in the screen-configuration canvas: grid row and column, pixel
 * position and size on the screen, network port and connection order, offset inside the port's
 * load area, and canvas grid location. CopyTo writes all twelve properties onto an existing target
 * instead of creating a new object, so references to the target stay valid.
 */
namespace Brireria.Bll.Model.ScreenConfig
{
    /// <summary>
    /// 配屏画布上的一个箱体（接收卡）：在屏上的行列与像素位置、所属网口及在网口中的位置。
    /// PortIndex 为 254/255 表示未接入网口。
    /// </summary>
    public class CabnietData
    {
        /// <summary>
        /// 网口内的连接序号
        /// </summary>
        public short ConnectIndex { get; set; }

        public int RowIndex { get; set; }

        public int ColIndex { get; set; }

        public ushort Width { get; set; }

        public ushort Height { get; set; }

        public byte PortIndex { get; set; }

        public ushort X { get; set; }

        public ushort Y { get; set; }

        /// <summary>
        /// 在所属网口带载区域中的位置
        /// </summary>
        public ushort XInPort { get; set; }

        public ushort YInPort { get; set; }

        /// <summary>
        /// 画布上的格子位置
        /// </summary>
        public double LocationX { get; set; }

        public double LocationY { get; set; }

        /// <summary>
        /// 把全部字段复制到 target
        /// </summary>
        public void CopyTo(CabnietData target)
        {
            // target must be non-null, or the first assignment throws NullReferenceException.
            target.ConnectIndex = ConnectIndex;
            target.RowIndex = RowIndex;
            target.ColIndex = ColIndex;
            target.Width = Width;
            target.Height = Height;
            target.PortIndex = PortIndex;
            target.X = X;
            target.Y = Y;
            target.XInPort = XInPort;
            target.YInPort = YInPort;
            target.LocationX = LocationX;
            target.LocationY = LocationY;
        }
    }
}
