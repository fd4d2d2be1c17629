// Stand-in for Microsoft.Practices.Composite (the Prism "Composite" library): the AddRange extension,
// written from the program's callers; the library itself is not served by any registry here.
namespace Microsoft.Practices.Composite;

public static class CollectionExtensions
{
    /// <summary>
    /// Adds the items one by one, in order, to any collection (ObservableCollection included).
    /// </summary>
    public static ICollection<T> AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
    {
        ArgumentNullException.ThrowIfNull(collection);
        ArgumentNullException.ThrowIfNull(items);
        foreach (var item in items)
        {
            collection.Add(item);
        }

        return collection;
    }
}
