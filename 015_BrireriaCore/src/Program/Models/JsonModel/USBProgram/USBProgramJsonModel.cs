/*
 * Root of the USB command file; both lists start empty, so a file missing either key still yields
 * a usable empty list.
 */
namespace Brireria.Core.Program.Models.JsonModel.USBProgram
{
    /// <summary>
    /// U 盘命令文件：节目清单与认证用户
    /// </summary>
    public class USBProgramJsonModel
    {
        public List<ProgramInfo> ProgramInfos { get; set; } = new List<ProgramInfo>();

        public List<AuthenticUserInfo> AuthenticUserInfos { get; set; } = new List<AuthenticUserInfo>();
    }
}
