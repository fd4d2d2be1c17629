/*
 * Three operation outcomes; Success is 0, so it is the default value, followed by Failed as 1 and
 * Canceled as 2.
 */
namespace Brireria.Bll.Base.Threading;

public enum ResultStatus
{
    Success,
    Failed,
    Canceled
}
