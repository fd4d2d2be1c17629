// Stand-in for the PingBoss remote-config library, written from the program's callers; the
// library itself is not served by any registry here.
namespace PingBoss.Mode
{
    /// <summary>
    /// The remote-config reply; the program reads none of its fields.
    /// </summary>
    public class RcfgxResponseV2
    {
    }
}
