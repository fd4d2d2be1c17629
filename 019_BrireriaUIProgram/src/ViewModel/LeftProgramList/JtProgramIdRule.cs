/*
 * Parses trimmed text as a JT program number: " 7 " gives 7, while null, "0" or "abc" return
 * false.
 */
namespace Brireria.UI.Program.ViewModel.LeftProgramList
{
    /// <summary>
    /// 交通节目的节目号：下发到设备，为从 1 开始的整数
    /// </summary>
    internal static class JtProgramIdRule
    {
        internal static bool TryParse(string text, out int jtProgramId)
        {
            return int.TryParse(text?.Trim(), out jtProgramId) && jtProgramId >= 1;
        }
    }
}
