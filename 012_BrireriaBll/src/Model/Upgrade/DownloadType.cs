/*
 * Three download states with implicit values: Transferring is 0 and also the default value, Failed
 * is 1, and Success is 2.
 */
namespace Brireria.Bll.Model.Upgrade
{
    public enum DownloadType
    {
        Transferring,
        Failed,
        Success
    }

}
