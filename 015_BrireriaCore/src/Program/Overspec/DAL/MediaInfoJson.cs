/*
 * Holds a single MediaInfo; the lowercase property name is itself the JSON key.
 */
namespace Brireria.Core.Program.Overspec.DAL
{
    /// <summary>
    /// CBB 媒体接口的请求/应答外层：{"mediaInfo":{...}}
    /// </summary>
    public class MediaInfoJson
    {
        public MediaInfo mediaInfo { get; set; }
    }
}
