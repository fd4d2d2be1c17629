/*
 * Contract deciding from design and program dimensions whether to offer AI resizing.
 */
namespace Brireria.Core.TemplateAi
{
    public interface IAiResizeEligibilityCore
    {
        bool ShouldOffer(int designWidth, int designHeight, int programWidth, int programHeight);
    }
}
