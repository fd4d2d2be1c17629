/*
 * Publish file categories; Media and Font alias MEDIA (3) and FONT (4).
 */
namespace brireria.Core.Device.Model.Publish.Enum
{
	/// <summary>
	/// 发布文件类别
	/// </summary>
	public enum FileType
	{
		JSON,
		CONFIG,
		THUMBNAIL,
		MEDIA,
		Media = MEDIA,
		FONT,
		Font = FONT,
	}
}
