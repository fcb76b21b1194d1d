/*
 * Hands each set code its nested codes from one shared pool: for every GTIN of the composition
 * with quantity N, it takes the next N unused pool codes of that GTIN. One cursor per GTIN carries
 * across all set codes, so no pool code goes to two sets, and a GTIN absent from the pool is
 * skipped.
 */
namespace GalviVik.Services;

public sealed class SetPair
{
    public string SetCode { get; set; } = "";
    public List<string> Nested { get; set; } = new();
}

// Агрегация набора: каждой КМ набора — КМ его состава из общего пула (по GTIN, «×N» — N штук).
public static class SetAggregator
{
    public static List<SetPair> Pair(string composition, List<string> setCodes, Dictionary<string, List<string>> codesByGtin)
    {
        var parts = OrderExpander.CompositionWithQty(composition);
        var taken = new Dictionary<string, int>(StringComparer.Ordinal);
        var result = new List<SetPair>();
        foreach (var setCode in setCodes)
        {
            var pair = new SetPair { SetCode = setCode };
            foreach (var (gtin, per) in parts)
            {
                if (!codesByGtin.TryGetValue(gtin, out var pool)) continue;
                taken.TryGetValue(gtin, out var from);
                // For example, with a pool of 3 codes and N = 2, the first set gets 2 codes, the
                // second gets 1 and the third gets none.
                var n = Math.Min(per, pool.Count - from);
                if (n > 0) pair.Nested.AddRange(pool.GetRange(from, n));
                taken[gtin] = from + Math.Max(n, 0);
            }
            result.Add(pair);
        }
        return result;
    }
}
