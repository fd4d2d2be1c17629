/*
 * Wraps Win32 SetThreadExecutionState: PreventSleep keeps the system awake until RecoverSleep
 * sends Continuous alone, clearing the requirement for the calling thread.
 */
using System.Runtime.InteropServices;

namespace Brireria.Base.Utils.Helper;

public class SleepPreventer
{
    [Flags]
    public enum ExecutionState : uint
    {
        SystemRequired = 0x00000001,
        DisplayRequired = 0x00000002,
        Continuous = 0x80000000
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern ExecutionState SetThreadExecutionState(ExecutionState esFlags);

    public SleepPreventer()
    {
    }

    public void PreventSleep()
    {
        // DisplayRequired is not set, so the screen may still turn off.
        SetThreadExecutionState(ExecutionState.Continuous | ExecutionState.SystemRequired);
    }

    public void RecoverSleep()
    {
        SetThreadExecutionState(ExecutionState.Continuous);
    }
}
