/*
 * Immutable record describing one local media file: its absolute path, data-source file name, Md5,
 * display name and thumbnail path.
 */
using Brireria.Base.Log;

namespace Brireria.Core.Program.PolotnoImport.Media;

public sealed record MediaLocalFile(
    string AbsolutePath,
    string DataSourceFileName,
    string Md5,
    string DisplayName,
    string ThumbnailPath);
