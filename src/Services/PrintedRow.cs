using System.ComponentModel;

namespace GalviVik.Services;

/// <summary>Одна напечатанная единица FBS (строка под товаром на вкладке «Распечатанные этикетки»).</summary>
public sealed class PrintedRow : INotifyPropertyChanged, IGridCheckRow
{
    bool _selected;

    public string OrderId { get; set; } = "";
    public string Gtin { get; set; } = "";
    public string Name { get; set; } = "";
    public string Barcode { get; set; } = "";
    public string Kiz { get; set; } = "";
    public string KizShort { get; set; } = "";
    public string Sticker { get; set; } = "";
    public string PrintedAt { get; set; } = "";
    public string PrintedAtRaw { get; set; } = "";
    public string WbName { get; set; } = "";
    public string WbNmId { get; set; } = "";
    public string WbSize { get; set; } = "";
    public string Status { get; set; } = "";
    /// <summary>Номер единицы в товаре, как она ушла на печать.</summary>
    public int UnitNumber { get; set; }

    /// <summary>
    /// Shows the short code when there is one, else the full Kiz. When both are empty it is "".
    /// </summary>
    public string Code => KizShort.Length > 0 ? KizShort : Kiz;
    /// <summary>
    /// Reprinting needs the full Kiz. A row that has only KizShort cannot be reprinted.
    /// </summary>
    public bool CanReprint => Kiz.Length > 0;
    public string RowTip => $"Задание {OrderId} · стикер {(Sticker.Length > 0 ? Sticker : "—")} · ШК {(Barcode.Length > 0 ? Barcode : "—")}\n{Kiz}";

    public bool Selected
    {
        get => _selected;
        // Setting the same value raises nothing. A change also raises IsMarkedForReprint, because
        // it reads Selected, so bindings to either name refresh.
        set { if (_selected == value) return; _selected = value; Raise(nameof(Selected)); Raise(nameof(IsMarkedForReprint)); }
    }

    /// <summary>Отметка к перепечатке — то же, что Selected.</summary>
    public bool IsMarkedForReprint { get => Selected; set => Selected = value; }

    public event PropertyChangedEventHandler? PropertyChanged;
    void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
