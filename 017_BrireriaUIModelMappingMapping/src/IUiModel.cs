namespace Brireria.UI.ModelMapping.Mapping
{
    /// <summary>
    /// Marks a UI model that ModelAdapter pairs with a business model.
    /// </summary>
    public interface IUiModel
    {
    }
}
