namespace Helpers;

public static class ClassSequenceExtensions
{
    /// <summary>Cuts the sequence into runs of neighbours: a new section starts wherever joins(previous, current) is false.</summary>
    public static IEnumerable<IEnumerable<T>> SectioningBy<T>(this IEnumerable<T> source, Func<T, T, bool> joins)
    {
        var sections = new List<IEnumerable<T>>();
        List<T>? current = null;
        foreach (var item in source)
        {
            if (current == null || !joins(current[^1], item))
            {
                current = [];
                sections.Add(current);
            }
            current.Add(item);
        }
        return sections;
    }

    /// <summary>Cuts the sequence into chunks that each end at the first item failing the predicate (that item included).</summary>
    public static IEnumerable<IEnumerable<T>> SplitByTakeWhileWithLast<T>(this IEnumerable<T> source, Func<T, bool> predicate)
    {
        var chunks = new List<IEnumerable<T>>();
        List<T>? current = null;
        foreach (var item in source)
        {
            if (current == null)
            {
                current = [];
                chunks.Add(current);
            }
            current.Add(item);
            if (!predicate(item)) current = null;
        }
        return chunks;
    }

    /// <summary>The index of the first item matching the predicate, or -1.</summary>
    public static int FindIndex<T>(this IEnumerable<T> source, Func<T, bool> predicate)
    {
        int index = 0;
        foreach (var item in source)
        {
            if (predicate(item)) return index;
            index++;
        }
        return -1;
    }

    /// <summary>The indexes of all items matching the predicate.</summary>
    public static IEnumerable<int> FindAllIndexes<T>(this IEnumerable<T> source, Func<T, bool> predicate) =>
        source.Select((item, index) => (item, index)).Where(p => predicate(p.item)).Select(p => p.index).ToList();
}
