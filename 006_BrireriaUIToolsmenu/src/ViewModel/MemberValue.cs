namespace Brireria.UI.Toolsmenu.ViewModel
{
    /// <summary>
    /// 下拉选项：Member 为显示文本，Svalue 为发给设备的值
    /// </summary>
    public class MemberValue
    {
        public string Member { get; set; }

        public int Mvalue { get; set; }

        public string Svalue { get; set; }
    }
}
