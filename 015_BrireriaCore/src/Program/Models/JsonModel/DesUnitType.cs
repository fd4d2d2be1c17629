/*
 * Five unit kinds: two import modes, then text, media-folder file and original-path file.
 */
namespace Brireria.Core.Program.Models.JsonModel
{ 
    public enum DesUnitType
    {
        CopyAndImport, OnlyImport, // 复制并导入、导入
        Text, FileMedia, FilePath // 文字、媒体目录文件、原路径文件
    }
}
