/*
 * Pairs a local file with its category. Both stay settable after construction, and neither is
 * null-checked.
 */
using brireria.Core.Device.Model.Publish.Enum;

namespace brireria.Core.Device.Model.Publish
{
	/// <summary>
	/// 待发布文件及其类别
	/// </summary>
	public class FileDetailInfo
	{
		public FileDetailInfo(FileType fileType, FileInfo fileInfo)
		{
			FileType = fileType;
			FileInfo = fileInfo;
		}

		public FileType FileType { get; set; }

		public FileInfo FileInfo { get; set; }
	}
}
