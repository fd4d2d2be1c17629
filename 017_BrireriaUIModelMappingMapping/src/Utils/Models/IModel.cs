namespace Brireria.Base.Utils.Models
{
    /// <summary>
    /// Marks a business model that ModelAdapter pairs with a UI model.
    /// </summary>
    public interface IModel
    {
    }
}
