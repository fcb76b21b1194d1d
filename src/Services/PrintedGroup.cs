/*
 * A grid row for one goods item on the printed labels tab, with its printed PrintedRow units
 * listed under it. Every count, date and order list is computed from Units when it is read.
 * Selecting the group selects each unit. Code that changes a unit's selection directly should call
 * RaiseSelected so the group's checkbox refreshes.
 */
using GalviVik.Models;
using System.ComponentModel;

namespace GalviVik.Services;

/// <summary>Один товар на вкладке «Распечатанные этикетки»: шапка + коды под ним в выезжающем блоке.</summary>
public sealed class PrintedGroup : INotifyPropertyChanged, IGridCheckRow
{
    private bool _expanded;
    public int Count => Units.Count;
    public bool Selected
    {
        // An empty group reads as unselected, because All alone would return true when there are
        // no units.
        get => Units.Count > 0 && Units.All(u => u.Selected);
        set { foreach (var u in Units) u.Selected = value; Raise("Selected"); }
    }
    public bool Expanded
    {
        get => _expanded;
        // Chevron is raised as well because its arrow is computed from Expanded.
        set { if (_expanded == value) return; _expanded = value; Raise("Expanded"); Raise("Chevron"); }
    }
    public string Chevron => Expanded ? "▾" : "▸";
    public string NameTip => string.Join("\n", new[] { Name, WbName, Article.Length > 0 ? "артикул " + Article : "", WbSize.Length > 0 ? "размер " + WbSize : "", "GTIN " + Gtin }.Where(s => s.Length > 0));
    public string CountText => Count.ToString();
    public string RunAtText => RunAt.Length > 0 && DateTime.TryParse(RunAt, out var t) ? t.ToString("dd.MM.yyyy HH:mm") : (RunAt.Length > 0 ? RunAt : "—");
    public string LastPrintedAt
    {
        get
        {
            // Takes the newest raw timestamp by ordinal string order. A value that does not parse
            // is shown unchanged.
            var latest = Units.Select(u => u.PrintedAtRaw).Where(t => t.Length > 0).OrderByDescending(t => t, StringComparer.Ordinal).FirstOrDefault() ?? "";
            if (latest.Length == 0) return "—";
            return DateTime.TryParse(latest, out var t) ? t.ToString("dd.MM.yyyy HH:mm") : latest;
        }
    }
    public string OrderIds
    {
        get
        {
            // Order ids are sorted as strings, so orders "7", "12", "7" show as "12, 7".
            var ids = Units.Select(u => u.OrderId).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList();
            return ids.Count > 0 ? string.Join(", ", ids) : "—";
        }
    }
    public string Gtin { get; set; } = "";
    public string Name { get; set; } = "";
    public string Article { get; set; } = "";
    public string WbNmId { get; set; } = "";
    public string WbName { get; set; } = "";
    public string WbSize { get; set; } = "";
    public string RunAt { get; set; } = "";
    public List<PrintedRow> Units { get; set; } = new();
    public void RaiseSelected() => Raise("Selected");
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
