/*
 * Keeps one cabinet: a set of participant credentials plus its own CabinetSettings, which are
 * saved with it. FromSettings and CaptureFrom copy credentials in from the shared AppSettings
 * fields, and ApplyTo copies them back out. JsonIgnore members are runtime state or display text
 * derived from stored fields, so they are not written to JSON. Clone gives an editable copy whose
 * Settings object is separate from the original's.
 */
using System;
using System.Text.Json.Serialization;

namespace GalviVik.Models;

/// <summary>Кабинет: учётные данные участника оборота и его настройки.</summary>
public sealed class Cabinet
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string OmsId { get; set; } = "";
    public string OmsConnection { get; set; } = "";
    public string ProductGroup { get; set; } = "lp";
    public string ContactPerson { get; set; } = "";
    public string ParticipantInn { get; set; } = "";
    public string ProducerInn { get; set; } = "";
    public string OwnerInn { get; set; } = "";
    public string WbToken { get; set; } = "";
    public string CertificateThumbprint { get; set; } = "";
    /// <summary>
    /// FromSettings, ApplyTo and CaptureFrom leave this value alone, so it stays with the cabinet.
    /// </summary>
    public string CertificateInn { get; set; } = "";
    public CabinetSettings Settings { get; set; } = new CabinetSettings();

    // «— не задан» │ «••••••••ABCD» (последние 4 симв.).
    [JsonIgnore]
    public string WbTokenMasked => (WbToken ?? "").Trim().Length == 0
        ? "— не задан" : "•".PadRight(8, '•') + (WbToken.Trim().Length < 4 ? "" : WbToken.Trim()[^4..]);

    // «— не задан» │ Ид / Ключ [(группа)].
    [JsonIgnore]
    public string SuzText
    {
        get
        {
            // Null and whitespace count as empty. If only one value is set the slash still
            // appears: OmsId "123", an empty key and group "lp" give "123 /  (lp)".
            var a = (OmsId ?? "").Trim(); var b = (OmsConnection ?? "").Trim();
            if (a.Length == 0 && b.Length == 0) return "— не задан";
            var g = (ProductGroup ?? "").Trim();
            return g.Length > 0 ? $"{a} / {b} ({g})" : $"{a} / {b}";
        }
    }

    // «—» │ «ИНН» │ «ИНН (пр. ИНН производителя)».
    [JsonIgnore]
    public string InnText
    {
        get
        {
            var a = (ParticipantInn ?? "").Trim(); var b = (ProducerInn ?? "").Trim();
            if (a.Length == 0 && b.Length == 0) return "—";
            // The producer is shown only when it is set and differs: "7701" and "7702" give "7701
            // (пр. 7702)", while equal values give just "7701".
            return a != b && b.Length > 0 ? $"{a} (пр. {b})" : a;
        }
    }

    // «— не выбрана» │ первые 8 симв. отпечатка + «…».
    [JsonIgnore]
    public string CertText
    {
        get
        {
            var tp = (CertificateThumbprint ?? "").Trim();
            // Eight or more characters are cut to the first eight plus an ellipsis; shorter values
            // are shown whole.
            return tp.Length == 0 ? "— не выбрана" : tp.Length < 8 ? tp : tp[..8] + "…";
        }
    }

    /// <summary>
    /// Runtime state, left out of JSON like the other ignored members.
    /// </summary>
    [JsonIgnore] public bool Active { get; set; }

    // Есть ли в кабинете хоть одно заполненное учётное поле.
    [JsonIgnore] public bool HasAnyData =>
        (OmsId ?? "").Trim().Length > 0 || (OmsConnection ?? "").Trim().Length > 0
        || (ParticipantInn ?? "").Trim().Length > 0 || (ProducerInn ?? "").Trim().Length > 0
        || (OwnerInn ?? "").Trim().Length > 0 || (WbToken ?? "").Trim().Length > 0
        || (CertificateThumbprint ?? "").Trim().Length > 0;
    [JsonIgnore] public string ActiveMark { get; set; } = "";
    [JsonIgnore] public string Num { get; set; } = "";

    public Cabinet Clone()
    {
        // MemberwiseClone copies every field, including the Settings reference, so Settings is
        // replaced with its own clone. A null Settings becomes a new default object.
        var c = (Cabinet)MemberwiseClone();
        c.Settings = (Settings ?? new CabinetSettings()).Clone();
        return c;
    }
    // Из учётных полей AppSettings.
    public static Cabinet FromSettings(GalviVik.Models.AppSettings s) => new()
    {
        Name = (s.ActiveCabinet ?? "").Trim(), OmsId = s.OmsId, OmsConnection = s.OmsConnection,
        ProductGroup = s.ProductGroup, ContactPerson = s.ContactPerson,
        ParticipantInn = s.ParticipantInn, ProducerInn = s.ProducerInn, OwnerInn = s.OwnerInn,
        WbToken = s.WbToken, CertificateThumbprint = s.CertificateThumbprint
    };
    // Учётка кабинета → в общие настройки:
    public void ApplyTo(GalviVik.Models.AppSettings s)
    {
        // Null fields become empty strings. Only ProductGroup is trimmed, and a blank one falls
        // back to "lp". Name, Id, CertificateInn and Settings are not copied.
        s.OmsId = OmsId ?? ""; s.OmsConnection = OmsConnection ?? "";
        s.ProductGroup = string.IsNullOrWhiteSpace(ProductGroup) ? "lp" : ProductGroup.Trim();
        s.ContactPerson = ContactPerson ?? ""; s.ParticipantInn = ParticipantInn ?? "";
        s.ProducerInn = ProducerInn ?? ""; s.OwnerInn = OwnerInn ?? ""; s.WbToken = WbToken ?? "";
        s.CertificateThumbprint = CertificateThumbprint ?? "";
    }
    // При смене токена сбрасываются производные от него данные.
    public string WbTokenPrint { get; set; } = "";
    public void InvalidateTokenDerived(string oldToken)
    {
        // Tokens are compared after trimming, by ordinal case-sensitive rules, so whitespace-only
        // changes keep the derived values.
        if (string.Equals((oldToken ?? "").Trim(), (WbToken ?? "").Trim(), StringComparison.Ordinal)) return;
        // Values tied to the old token are cleared and stay empty until they are set again.
        WbTokenPrint = "";
        ParticipantInn = "";
    }
    /// <summary>
    /// Same null and ProductGroup defaults as ApplyTo, in the opposite direction; Name, Id and
    /// Settings are left as they are.
    /// </summary>
    public void CaptureFrom(GalviVik.Models.AppSettings s)   // новый кабинет = текущие общие поля
    {
        OmsId = s.OmsId ?? ""; OmsConnection = s.OmsConnection ?? "";
        ProductGroup = string.IsNullOrWhiteSpace(s.ProductGroup) ? "lp" : s.ProductGroup.Trim();
        ContactPerson = s.ContactPerson ?? ""; ParticipantInn = s.ParticipantInn ?? "";
        ProducerInn = s.ProducerInn ?? ""; OwnerInn = s.OwnerInn ?? ""; WbToken = s.WbToken ?? "";
        CertificateThumbprint = s.CertificateThumbprint ?? "";
    }
    /// <summary>
    /// Converting a cabinet to text yields its Name.
    /// </summary>
    public override string ToString() => Name;
}
