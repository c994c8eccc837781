namespace Helpers;

/// <summary>An undirected graph given by its edges; its vertices are the ends of the edges.</summary>
public class ClassUndirectedGraph<T> where T : notnull
{
    private readonly Dictionary<T, List<T>> _Neighbours = new();
    private readonly List<T> _Vertices = [];

    public ClassUndirectedGraph(IEnumerable<(T, T)> edges)
    {
        foreach (var (a, b) in edges)
        {
            neighbours(a).Add(b);
            neighbours(b).Add(a);
        }
    }

    private List<T> neighbours(T vertex)
    {
        if (!_Neighbours.TryGetValue(vertex, out var list))
        {
            _Neighbours[vertex] = list = [];
            _Vertices.Add(vertex);
        }
        return list;
    }

    /// <summary>The connected components, in the order their first vertex appears in the edges.</summary>
    public IEnumerable<HashSet<T>> Clusterization()
    {
        var clusters = new List<HashSet<T>>();
        var visited = new HashSet<T>();
        foreach (var start in _Vertices)
        {
            if (!visited.Add(start)) continue;
            var cluster = new HashSet<T> { start };
            var stack = new Stack<T>();
            stack.Push(start);
            while (stack.Count > 0)
                foreach (var next in _Neighbours[stack.Pop()])
                    if (visited.Add(next))
                    {
                        cluster.Add(next);
                        stack.Push(next);
                    }
            clusters.Add(cluster);
        }
        return clusters;
    }
}
