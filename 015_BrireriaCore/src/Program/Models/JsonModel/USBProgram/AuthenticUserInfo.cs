/*
 * A username and password pair listed in the USB command file.
 */
namespace Brireria.Core.Program.Models.JsonModel.USBProgram
{
    /// <summary>
    /// U 盘播放的认证用户
    /// </summary>
    public class AuthenticUserInfo
    {
        public string UserName { get; set; }

        public string PassWord { get; set; }
    }
}
