/*
 * Builds a new ITbPublicSdkCore on a new TbPublicSdkRepository on each call, so callers share no
 * instance.
 */
namespace Brireria.Core.Device.Control.TbPublicSdk
{
    public static class TbPublicSdkCoreFactory
    {
        public static ITbPublicSdkCore Create()
        {
            return new TbPublicSdkCore(new TbPublicSdkRepository());
        }
    }
}
