/*
 * Represents one FBS assembly task as a bindable grid row. Plain auto-properties hold the matched
 * catalogue data. Properties shown in the grid raise PropertyChanged through Set, which skips
 * equal values, and their setters also raise the display properties derived from them. KizInput is
 * the edit path for a typed code: it validates the code and keeps it in ManualKizStore under the
 * task's order id.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GalviVik.Services;

/// <summary>
/// Строка сверки FBS — одно сборочное задание WB: чем оно сходится с каталогом (State),
/// какой КИЗ к нему есть (из WB, из привязки или введённый вручную), в какой оно сборке.
/// </summary>
public sealed class FbsCheck : INotifyPropertyChanged, IGridCheckRow
{
    /// <summary>Короче — не код маркировки: 01 + GTIN + 21 + серийный номер от 6 знаков.</summary>
    public const int MinKizLength = 24;

    /// <summary>
    /// Backing fields for the properties that notify the grid.
    /// </summary>
    bool _selected, _attention, _kizManual;
    string _kiz = "", _kizError = "", _linkStatus = "", _linkSticker = "", _supplyName = "";
    string _wbArticle = "", _wbName = "", _wbNmId = "", _wbSize = "";

    public long OrderId { get; set; }
    public long NmId { get; set; }
    /// <summary>Цвет/размер WB: по нему лист подбора нумерует задания.</summary>
    public long ChrtId { get; set; }
    public string Article { get; set; } = "";
    public List<string> Skus { get; set; } = new();
    public List<string> Barcodes { get; set; } = new();
    public string LabelBarcode { get; set; } = "";
    public string Gtin { get; set; } = "";
    public string GtinSource { get; set; } = "";
    public string Name { get; set; } = "";
    public string SupplyId { get; set; } = "";
    public CheckState State { get; set; }
    public bool Ready { get; set; }

    public bool Selected { get => _selected; set => Set(ref _selected, value); }
    public bool Attention { get => _attention; set => Set(ref _attention, value); }
    public string SupplyName { get => _supplyName; set => Set(ref _supplyName, value); }
    /// <summary>
    /// LinkStateRu is computed from LinkStatus, so it is announced together with it.
    /// </summary>
    public string LinkStatus { get => _linkStatus; set { Set(ref _linkStatus, value); Raise(nameof(LinkStateRu)); } }
    public string LinkSticker { get => _linkSticker; set => Set(ref _linkSticker, value); }
    public string WbArticle { get => _wbArticle; set => Set(ref _wbArticle, value); }
    public string WbName { get => _wbName; set => Set(ref _wbName, value); }
    public string WbNmId { get => _wbNmId; set => Set(ref _wbNmId, value); }
    public string WbSize { get => _wbSize; set => Set(ref _wbSize, value); }

    /// <summary>
    /// A null value is stored as "", so HasKiz and the length checks never see null. HasKiz,
    /// KizStateRu and KizInput are announced even when Set found no change.
    /// </summary>
    public string Kiz { get => _kiz; set { Set(ref _kiz, value ?? ""); Raise(nameof(HasKiz)); Raise(nameof(KizStateRu)); Raise(nameof(KizInput)); } }
    public bool KizManual { get => _kizManual; set { Set(ref _kizManual, value); Raise(nameof(KizStateRu)); } }
    public string KizError { get => _kizError; set => Set(ref _kizError, value ?? ""); }
    public bool HasKiz => Kiz.Length > 0;

    /// <summary>
    /// Ручной ввод КИЗ. Пусто — ручной код убирается; код проверяется (длина, GTIN, тот ли товар)
    /// и при успехе сохраняется в ManualKizStore под id задания. Ошибка — в KizError, код не меняется.
    /// </summary>
    public string KizInput
    {
        get => Kiz;
        set
        {
            // Surrounding spaces are trimmed, so a code typed with spaces around it is checked and
            // stored without them.
            string v = (value ?? "").Trim();
            if (v.Length == 0)
            {
                // Clearing the input removes Kiz only if it was typed by hand; a code that came
                // from WB or from a link stays. The stored manual entry is cleared in either case.
                if (KizManual) Kiz = "";
                KizManual = false;
                KizError = "";
                ManualKizStore.Set(OrderId.ToString(), "");
                return;
            }
            string? gtin = BarcodeGtin.GtinFromKiz(v);
            // The checks run in order: length, then GTIN extraction, then the match with the
            // task's GTIN. The first one that fails sets KizError and leaves Kiz unchanged. A task
            // with an empty Gtin accepts a code with any GTIN.
            if (v.Length < MinKizLength) KizError = $"код слишком короткий ({v.Length} знаков) — нужен полный КИЗ";
            else if (gtin == null) KizError = "в коде нет GTIN (должен начинаться с 01 и 14 цифр)";
            else if (Gtin.Length > 0 && gtin != Gtin) KizError = $"GTIN кода {gtin} — другой товар (у задания {Gtin})";
            else
            {
                KizError = "";
                Kiz = v;
                KizManual = true;
                ManualKizStore.Set(OrderId.ToString(), v);
                Logger.Info($"Задание {OrderId}: КИЗ введён вручную.");
            }
        }
    }

    /// <summary>
    /// Empty code gives «нет», a hand-typed code «введён вручную», any other code «есть».
    /// </summary>
    public string KizStateRu => !HasKiz ? "нет" : KizManual ? "введён вручную" : "есть";

    /// <summary>
    /// An unknown status is shown as its raw text.
    /// </summary>
    public string LinkStateRu => LinkStatus switch
    {
        "" => "",
        "ordered" => "КИЗ заказан, не привязан",
        "linked" => "КИЗ привязан в WB",
        "printed" => "напечатано",
        "error" => "ошибка привязки",
        _ => LinkStatus,
    };

    /// <summary>
    /// Any state without its own case, including the default value, reads «нет данных о товаре».
    /// </summary>
    public string StateRu => State switch
    {
        CheckState.Ready => "готово",
        CheckState.AlreadyMarked => "КИЗ уже есть в WB",
        CheckState.NoBarcodeMatch => "ШК не найден в базе ШК↔GTIN",
        CheckState.Ambiguous => "ШК ведёт к нескольким GTIN",
        CheckState.LowConfidence => $"связка ШК↔GTIN мало подтверждена (меньше {GtinPairStore.MinConfirm} КИЗ)",
        CheckState.NotInCatalog => "GTIN нет в каталоге",
        _ => "нет данных о товаре",
    };

    public event PropertyChangedEventHandler? PropertyChanged;

    void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        // An equal value raises nothing, so re-assigning the same Selected or SupplyName does not
        // refresh the grid.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        Raise(name);
    }
}
