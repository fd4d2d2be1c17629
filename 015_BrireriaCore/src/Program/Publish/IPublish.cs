/*
 * Declares an empty IPublish class and PlayRect, a plain rectangle of four integer fields.
 */
namespace Brireria.Core.Program.Publish;

public class IPublish
{
}

public class PlayRect
{
    public int X;
    public int Y;
    public int Height;
    public int Width;
}
