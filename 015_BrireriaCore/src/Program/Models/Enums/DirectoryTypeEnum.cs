/*
 * Entry kinds with fixed values: Driver 0, Folder 1, File 2.
 */
namespace Brireria.Core.Program.Models.Enums
{
    public enum DirectoryTypeEnum
    {
        Driver=0,
        Folder=1,
        File=2
    }
}
