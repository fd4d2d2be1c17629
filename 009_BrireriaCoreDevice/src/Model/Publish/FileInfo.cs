/*
 * Describes one local file to publish: path, MD5 text and size. Name is optional and stays null
 * when omitted.
 */
namespace brireria.Core.Device.Model.Publish
{
	/// <summary>
	/// 待发布的本地文件
	/// </summary>
	public class FileInfo
	{
		public FileInfo(string path, string md5, long fileSize, string name = null)
		{
			Path = path;
			MD5 = md5;
			FileSize = fileSize;
			Name = name;
		}

		public string Path { get; set; }

		public string MD5 { get; set; }

		public long FileSize { get; set; }

		/// <summary>
		/// 发布到设备上的文件名（字体为字体名）
		/// </summary>
		public string Name { get; set; }
	}
}
