/*
 * Describes a goods record keyed by GTIN, with its document fields, barcodes and WB link, plus
 * small option and release-info types. Properties marked JsonIgnore are derived or screen-only
 * state and are not serialized; the rest are. The barcode for a label is resolved in layers: a
 * manual override wins, then the stored choice if it is still offered, then the choice equal to
 * the GTIN, then the first choice. The choices come from the trimmed, deduplicated Barcodes list,
 * with ManualBarcode used only when that list yields nothing.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalviVik.Models;

/// <summary>Товар (GTIN)</summary>
public sealed class GoodsItem
{
    /// <summary>
    /// This is not serialized, so it is false after loading, while Favorite below persists.
    /// </summary>
    [JsonIgnore]
    public bool FavoriteDraft { get; set; }

    public bool Favorite { get; set; }
    public bool Hidden { get; set; }
    public bool NoKizOrder { get; set; }
    public int Quantity { get; set; }

    /// <summary>
    /// Raw entries are joined, blanks and duplicates included. For example, ["a", "", "a"] gives
    /// "a, , a".
    /// </summary>
    [JsonIgnore]
    public string BarcodesText => Barcodes.Count == 0 ? "" : string.Join(", ", Barcodes);

    /// <summary>Варианты штрихкода для этикетки: непустые штрихкоды без повторов,
    /// иначе введённый вручную.</summary>
    [JsonIgnore]
    public List<string> BarcodeChoices
    {
        // The list is rebuilt on every read, so ShowBarcodeChoice, ShowSingleBarcode,
        // DefaultBarcode and SelectedBarcode each build a new list.
        get
        {
            var list = new List<string>();
            foreach (var b in Barcodes)
            {
                if (string.IsNullOrWhiteSpace(b))
                {
                    continue;
                }

                // Each entry is trimmed before the duplicate check, so " 460" and "460" count as
                // one choice. The check is an exact, case-sensitive string match.
                string t = b.Trim();
                if (!list.Contains(t))
                {
                    list.Add(t);
                }
            }

            // ManualBarcode is offered only when no non-blank barcode exists. Otherwise it is
            // ignored.
            if (list.Count == 0 && !string.IsNullOrWhiteSpace(ManualBarcode))
            {
                list.Add(ManualBarcode.Trim());
            }

            return list;
        }
    }

    /// <summary>
    /// This flag and ShowSingleBarcode are complements, so exactly one of them is true.
    /// </summary>
    [JsonIgnore]
    public bool ShowBarcodeChoice => BarcodeChoices.Count > 1;

    [JsonIgnore]
    public bool ShowSingleBarcode => BarcodeChoices.Count <= 1;

    /// <summary>Штрихкод по умолчанию: совпадающий с GTIN, иначе первый из вариантов.</summary>
    [JsonIgnore]
    private string DefaultBarcode
    {
        get
        {
            var choices = BarcodeChoices;
            if (choices.Count == 0)
            {
                return "";
            }

            // The GTIN is compared exactly as stored, untrimmed. If nothing matches, the first
            // choice is returned.
            return choices.Find(b => string.Equals(b, Gtin, StringComparison.Ordinal))
                ?? choices[0];
        }
    }

    /// <summary>Штрихкод для этикетки.</summary>
    [JsonIgnore]
    public string SelectedBarcode
    {
        get
        {
            // A non-blank override is returned trimmed, even when it is not among the choices.
            string manual = (ManualBarcodeOverride ?? "").Trim();
            if (manual.Length > 0)
            {
                return manual;
            }

            var choices = BarcodeChoices;
            // A chosen barcode that is no longer offered is ignored in favour of the default.
            // Because the choices are trimmed, a chosen value with surrounding spaces never
            // matches.
            if (string.IsNullOrEmpty(ChosenBarcode) || !choices.Contains(ChosenBarcode))
            {
                return DefaultBarcode;
            }

            return ChosenBarcode;
        }
        // The setter writes only the override and leaves ChosenBarcode as it is. Assigning null or
        // blank clears the override.
        set => ManualBarcodeOverride = value ?? "";
    }

    [JsonIgnore]
    public string QuantityText
    {
        // Zero or a negative quantity is shown as empty text.
        get => Quantity <= 0 ? "" : Quantity.ToString();
        set
        {
            // Blank, non-numeric or negative input sets Quantity to 0. For example, "-3" gives 0,
            // and " 7 " gives 7.
            if (int.TryParse((value ?? "").Trim(), out int n) && n >= 0)
            {
                Quantity = n;
            }
            else
            {
                Quantity = 0;
            }
        }
    }

    [JsonIgnore]
    public bool Selected { get; set; }

    /// <summary>Привязан ли товар к WB (есть nmId или артикул).</summary>
    [JsonIgnore]
    public bool HasWbLink => !string.IsNullOrWhiteSpace(WbNmId) || !string.IsNullOrWhiteSpace(WbArticle);

    [JsonIgnore]
    public bool Marked { get; set; }

    /// <summary>
    /// The GTIN is shown alone when Name is empty. For example, Gtin "123" and Name "Cup" give "123
    /// — Cup".
    /// </summary>
    [JsonIgnore]
    public string Display => string.IsNullOrEmpty(Name) ? Gtin : $"{Gtin} — {Name}";

    /// <summary>Товар — набор.</summary>
    public bool IsSet { get; set; }

    /// <summary>Товар — комплект.</summary>
    public bool IsKit { get; set; }

    /// <summary>Определён ли состав набора/комплекта.</summary>
    [JsonIgnore]
    public bool HasSetComposition => SetComposition.Length > 0;

    /// <summary>Слово для интерфейса: «Набор» / «Комплект» / «».</summary>
    [JsonIgnore]
    public string SetKindRu => IsSet ? "Набор" : (IsKit ? "Комплект" : "");

    public override string ToString() => Display;

    /// <summary>
    /// The copy is shallow, so the clone shares the Barcodes list, and a change to one item's list
    /// shows in the other.
    /// </summary>
    public GoodsItem Clone() => (GoodsItem)MemberwiseClone();

    public string Gtin { get; set; } = "";
    public string Name { get; set; } = "";
    public string Tnved { get; set; } = "";
    /// <summary>Тип декларативного документа (по умолчанию CONFORMITY_DECLARATION)</summary>
    public string DocType { get; set; } = "CONFORMITY_DECLARATION";
    /// <summary>Номер документа</summary>
    public string DocNumber { get; set; } = "";
    /// <summary>Дата документа (yyyy-MM-dd)</summary>
    public string DocDate { get; set; } = "2024-01-01";

    public string ProducerInn { get; set; } = "";
    public string OwnerInn { get; set; } = "";
    /// <summary>ИНН участника оборота.</summary>
    public string ParticipantInn { get; set; } = "";


    /// <summary>К этой карточке могут относиться несколько штрихкодов (все их показываем).</summary>
    public List<string> Barcodes { get; set; } = new();

    /// <summary>Штрихкод, введённый вручную.</summary>
    public string ManualBarcode { get; set; } = "";

    /// <summary>Сохранённый выбор штрихкода; пусто — штрихкод по умолчанию.</summary>
    public string ChosenBarcode { get; set; } = "";

    public string ManualBarcodeOverride { get; set; } = "";

    /// <summary>Артикул продавца</summary>
    public string WbArticle { get; set; } = "";

    public string WbNmId { get; set; } = "";
    /// <summary>Название из карточки WB</summary>
    public string WbName { get; set; } = "";

    [JsonIgnore]
    public string WbColor { get; set; } = "";

    [JsonIgnore]
    public string WbSize { get; set; } = "";

    /// <summary>Состав набора/комплекта; пусто у обычного товара.</summary>
    public string SetComposition { get; set; } = "";
}

public sealed class DocTypeOption
{
    /// <summary>
    /// Formatting the option as text shows its Title, while Code holds the value.
    /// </summary>
    public override string ToString() => Title;

    public string Code { get; set; } = "";
    public string Title { get; set; } = "";
}

/// <summary>Информация об обновлении приложения с сервера</summary>
public sealed class ReleaseInfo
{
    public string version { get; set; } = "";
    public string url { get; set; } = "";
    public string md5 { get; set; } = "";
    public string notes { get; set; } = "";
}
