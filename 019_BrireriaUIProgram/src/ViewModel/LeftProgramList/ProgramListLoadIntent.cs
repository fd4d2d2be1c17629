/*
 * Tells the program list loader which of two follow-up steps to take once loading finishes.
 */
namespace Brireria.UI.Program.ViewModel.LeftProgramList
{
    /// <summary>
    /// 节目列表加载后要做的事：打开已有节目，或新建默认节目
    /// </summary>
    internal enum ProgramListLoadIntent
    {
        LoadExisting,
        CreateDefault
    }
}
