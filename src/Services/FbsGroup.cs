/*
 * Grid row for one batch of FBS tasks that share a kind and a GTIN, filled by FbsGroups.Build.
 * Only Selected and DocState raise PropertyChanged, so a bound view sees changes to those two
 * after the row is built; the other properties are read as set.
 */
using System.ComponentModel;
using GalviVik.Models;

namespace GalviVik.Services;

/// <summary>Партия заданий FBS одного GTIN: заказать КИЗ (ToOrder) или КИЗ уже на руках (WithKiz, OwnKiz).</summary>
public sealed class FbsGroup : INotifyPropertyChanged, IGridCheckRow
{
    bool _selected;
    string _docState = "";

    public FbsGroupKind Kind { get; set; }
    public string Gtin { get; set; } = "";
    public string Name { get; set; } = "";
    public GoodsItem? Goods { get; set; }
    public string WbSize { get; set; } = "";
    public string Articles { get; set; } = "";
    public string OrderIds { get; set; } = "";
    public int Count { get; set; }
    /// <summary>
    /// Equals Count for ToOrder batches and 0 for every other kind, as Build sets it.
    /// </summary>
    public int CountToOrder { get; set; }
    public string KizInfo { get; set; } = "";
    public List<FbsCheck> Checks { get; set; } = new();

    public bool Selected { get => _selected; set { _selected = value; Raise(nameof(Selected)); } }
    /// <summary>Итог проверки разрешительного документа.</summary>
    public string DocState { get => _docState; set { _docState = value ?? ""; Raise(nameof(DocState)); } }

    public event PropertyChangedEventHandler? PropertyChanged;
    void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
