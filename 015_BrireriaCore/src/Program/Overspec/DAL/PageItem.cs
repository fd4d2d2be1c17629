/*
 * Wrapper that gives each page its own object inside ProgramData.PageItems.
 */
namespace Brireria.Core.Program.Overspec.DAL
{
    public class PageItem
    {
        public PageInfo PageInfo { get; set; }
    }
}
