/*
 * Copies an object by XML-serialising it into memory and reading it back as a new instance. Only
 * what XmlSerializer can write and read survives the copy.
 */
using System.IO;
using System.Xml.Serialization;

namespace Brireria.UI.Program.Helper
{
    /// <summary>
    /// 深度复制帮助
    /// </summary>
    public static class DeepCopyHelper
    {
        /// <summary>
        /// 深度拷贝方法
        /// </summary>
        /// <typeparam name="T">拷贝的实例类型</typeparam>
        /// <param name="obj">拷贝的实例</param>
        /// <returns>拷贝出来的实例</returns>
        public static T DeepCopy<T>(T obj)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (MemoryStream ms = new MemoryStream())
            {
                serializer.Serialize(ms, obj);
                // Rewinds the stream so deserialisation reads from the beginning.
                ms.Position = 0;
                return (T)serializer.Deserialize(ms);
            }
        }
    }
}
