/*
 * Groups separate text styles for the RSS title, publish time and body, each created up front so
 * none starts null.
 */
using Brireria.Core.Program.Models.JsonModel.RichText;

namespace Brireria.Core.Program.Models.JsonModel.RSS
{
    /// <summary>
    /// RSS 标题、发布时间、正文的文字样式
    /// </summary>
    public class RssTextAttributes
    {
        public TextInfo Title { get; set; } = new TextInfo();

        public TextInfo PubTime { get; set; } = new TextInfo();

        public TextInfo Body { get; set; } = new TextInfo();
    }
}
