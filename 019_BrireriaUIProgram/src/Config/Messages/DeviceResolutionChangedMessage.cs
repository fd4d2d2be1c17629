namespace Config.Messages
{
    /// <summary>
    /// "DeviceScreenResolutionChanged" 消息的内容：设备 Sn 与其新的屏幕宽高
    /// </summary>
    public class DeviceResolutionChangedMessage
    {
        public string Sn { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }
    }
}
