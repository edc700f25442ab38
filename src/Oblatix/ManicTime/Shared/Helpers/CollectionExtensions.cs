namespace Oblatix.ManicTime.Shared.Helpers;

public static class CollectionExtensions
{
    /// <summary>
    /// Removes at most one occurrence per listed item; items not present are ignored.
    /// </summary>
    public static void RemoveRange<T>(this ICollection<T> collection, IEnumerable<T> items)
    {
        foreach (var item in items)
            collection.Remove(item);
    }
}
