namespace Brireria.Core.Program.Models.JsonModel.RichText
{
    /// <summary>
    /// 行中的一段同样式文字
    /// </summary>
    public class Seg
    {
        /// <summary>
        /// 引用的 TextAttribute.Key
        /// </summary>
        public int AttributeKey { get; set; }

        public string Content { get; set; }
    }
}
