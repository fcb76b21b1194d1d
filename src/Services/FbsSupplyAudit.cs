/*
 * Reconciles one supply's local order IDs with those reported by WB and turns the differences into
 * a Russian message. SupplyIdsFrom and OurIdsOf derive the local IDs from FbsCheck rows, Compare
 * builds a SupplyAuditResult from both lists and per-order statuses, and Describe formats it,
 * capping each ID list through Join.
 */
using System.Text;

namespace GalviVik.Services;

public static class FbsSupplyAudit
{
	/// <summary>
	/// The status Compare requires, matched ordinally and so case-sensitively, for an order to
	/// count as on assembly.
	/// </summary>
	public const string AssemblyStatus = "confirm";

	/// <summary>
	/// Distinct non-empty IDs in ordinal order; nulls become empty and drop out, so B, A, null, B
	/// gives A, B.
	/// </summary>
	public static List<string> SupplyIdsFrom(IEnumerable<FbsCheck> orders)
	{
		if (orders == null)
		{
			return new List<string>();
		}
		return orders.Select(o => o.SupplyId ?? "").Where(id => id.Length > 0).Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal)
			.ToList();
	}

	/// <summary>
	/// Distinct OrderIds whose SupplyId, with null read as empty, is wanted; no wanted IDs or null
	/// checks give an empty list.
	/// </summary>
	public static List<long> OurIdsOf(IEnumerable<FbsCheck> all, IEnumerable<string> supplyIds)
	{
		HashSet<string> wanted = new HashSet<string>(supplyIds ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
		if (wanted.Count == 0)
		{
			return new List<long>();
		}
		return (from c in all ?? Enumerable.Empty<FbsCheck>()
			where wanted.Contains(c.SupplyId ?? "")
			select c.OrderId).Distinct().ToList();
	}

	public static SupplyAuditResult Compare(string supplyId, string supplyName, IEnumerable<long> ourIds, IEnumerable<long> wbIds, IReadOnlyDictionary<long, (string supplierStatus, string wbStatus)> statuses)
	{
		// Duplicates are removed first so counts and lists name each order once; missing IDs keep
		// local order, extra ones sort ascending.
		List<long> ourList = ourIds.Distinct().ToList();
		List<long> wbList = wbIds.Distinct().ToList();
		HashSet<long> wbSet = wbList.ToHashSet();
		HashSet<long> ourSet = ourList.ToHashSet();
		List<long> missingInWb = ourList.Where((long id) => !wbSet.Contains(id)).ToList();
		List<long> extraInWb = wbList.Where((long id) => !ourSet.Contains(id)).OrderBy((long x) => x).ToList();
		List<long> notOnAssembly = new List<long>();
		if (statuses != null)
		{
			// Only orders present on both sides are status-checked; null statuses leave this list
			// empty.
			foreach (long key in ourList.Where(wbSet.Contains))
			{
				// An order with no status entry also counts as not on assembly.
				if (!statuses.TryGetValue(key, out var st) || !string.Equals(st.supplierStatus, AssemblyStatus, StringComparison.Ordinal))
				{
					notOnAssembly.Add(key);
				}
			}
		}
		return new SupplyAuditResult
		{
			SupplyId = supplyId,
			SupplyName = supplyName,
			OurCount = ourList.Count,
			WbCount = wbList.Count,
			MissingInWb = missingInWb,
			ExtraInWb = extraInWb,
			NotOnAssembly = notOnAssembly
		};
	}

	public static string Describe(SupplyAuditResult r, int limitPerPart = 15)
	{
		// A matching supply gets a one-line summary; otherwise only the non-empty difference
		// sections are printed.
		if (r.Ok)
		{
			return $"Сборка «{r.SupplyName}» совпадает с WB: заданий {r.OurCount}.";
		}
		StringBuilder b = new StringBuilder();
		b.AppendLine($"Сборка «{r.SupplyName}» разошлась с кабинетом WB.");
		b.AppendLine($"У нас заданий: {r.OurCount}, в WB: {r.WbCount}, расхождений: {r.DiffCount}.");
		b.AppendLine();
		if (r.MissingInWb.Count > 0)
		{
			b.AppendLine($"Убраны из сборки в WB ({r.MissingInWb.Count}) — у нас ещё в работе:");
			b.AppendLine("  " + Join(r.MissingInWb, limitPerPart));
			b.AppendLine();
		}
		if (r.ExtraInWb.Count > 0)
		{
			b.AppendLine($"Добавлены в сборку в WB ({r.ExtraInWb.Count}) — в нашей таблице их нет:");
			b.AppendLine("  " + Join(r.ExtraInWb, limitPerPart));
			b.AppendLine();
		}
		if (r.NotOnAssembly.Count > 0)
		{
			b.AppendLine($"Уже не «на сборке» ({r.NotOnAssembly.Count}) — отменены или отгружены:");
			b.AppendLine("  " + Join(r.NotOnAssembly, limitPerPart));
			b.AppendLine();
		}
		b.AppendLine("Продолжать по нашей таблице? Если нет — «Отмена», затем «Обновить»: ");
		b.Append("таблица перечитает WB, после чего «Подготовить» соберёт партии по свежему составу.");
		return b.ToString().TrimEnd();
	}

	private static string Join(List<long> ids, int limit)
	{
		IEnumerable<string> head = ids.Take(Math.Max(1, limit)).Select((long x) => x.ToString());
		string text = string.Join(", ", head);
		// With limit 15 and 20 IDs, the first 15 are shown followed by a note of 5 more.
		if (ids.Count > limit)
		{
			text += $" … и ещё {ids.Count - limit}";
		}
		return text;
	}
}
