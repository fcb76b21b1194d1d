#nullable enable

using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace GalviVik.Models
{
    public partial class SettingsJsonContext : JsonSerializerContext
    {
        /// <summary>
        /// Property names are encoded once, when the type is first used, and then reused on every
        /// write. Each string must match its property name exactly, because the keys in the file
        /// are this text. Renaming a property in code without changing its string here leaves the
        /// old key in the JSON.
        /// </summary>
        private static readonly JsonEncodedText PropName_UseSandbox = JsonEncodedText.Encode("UseSandbox");
        private static readonly JsonEncodedText PropName_OmsId = JsonEncodedText.Encode("OmsId");
        private static readonly JsonEncodedText PropName_OmsConnection = JsonEncodedText.Encode("OmsConnection");
        private static readonly JsonEncodedText PropName_ParticipantInn = JsonEncodedText.Encode("ParticipantInn");
        private static readonly JsonEncodedText PropName_ProducerInn = JsonEncodedText.Encode("ProducerInn");
        private static readonly JsonEncodedText PropName_OwnerInn = JsonEncodedText.Encode("OwnerInn");
        private static readonly JsonEncodedText PropName_ProductGroup = JsonEncodedText.Encode("ProductGroup");
        private static readonly JsonEncodedText PropName_ContactPerson = JsonEncodedText.Encode("ContactPerson");
        private static readonly JsonEncodedText PropName_ReceiptEmail = JsonEncodedText.Encode("ReceiptEmail");
        private static readonly JsonEncodedText PropName_SuzExtension = JsonEncodedText.Encode("SuzExtension");
        private static readonly JsonEncodedText PropName_CertificateThumbprint = JsonEncodedText.Encode("CertificateThumbprint");
        private static readonly JsonEncodedText PropName_HashOid = JsonEncodedText.Encode("HashOid");
        private static readonly JsonEncodedText PropName_PrinterName = JsonEncodedText.Encode("PrinterName");
        private static readonly JsonEncodedText PropName_LabelSize = JsonEncodedText.Encode("LabelSize");
        private static readonly JsonEncodedText PropName_LabelModule = JsonEncodedText.Encode("LabelModule");
        private static readonly JsonEncodedText PropName_PrintSpeed = JsonEncodedText.Encode("PrintSpeed");
        private static readonly JsonEncodedText PropName_PrintDensity = JsonEncodedText.Encode("PrintDensity");
        private static readonly JsonEncodedText PropName_LabelPrintViaDriver = JsonEncodedText.Encode("LabelPrintViaDriver");
        private static readonly JsonEncodedText PropName_LabelPickUseArticle = JsonEncodedText.Encode("LabelPickUseArticle");
        private static readonly JsonEncodedText PropName_LabelPickSticker = JsonEncodedText.Encode("LabelPickSticker");
        private static readonly JsonEncodedText PropName_OrderSavePdf = JsonEncodedText.Encode("OrderSavePdf");
        private static readonly JsonEncodedText PropName_OrderPrintPdf = JsonEncodedText.Encode("OrderPrintPdf");
        private static readonly JsonEncodedText PropName_OrderSaveXlsx = JsonEncodedText.Encode("OrderSaveXlsx");
        private static readonly JsonEncodedText PropName_OrderNoPrint = JsonEncodedText.Encode("OrderNoPrint");
        private static readonly JsonEncodedText PropName_OrderTwoLabels = JsonEncodedText.Encode("OrderTwoLabels");
        private static readonly JsonEncodedText PropName_OrderNoBarcode = JsonEncodedText.Encode("OrderNoBarcode");
        private static readonly JsonEncodedText PropName_OrderGtinAsBarcode = JsonEncodedText.Encode("OrderGtinAsBarcode");
        private static readonly JsonEncodedText PropName_OrderPrintPause = JsonEncodedText.Encode("OrderPrintPause");
        private static readonly JsonEncodedText PropName_WbToken = JsonEncodedText.Encode("WbToken");
        private static readonly JsonEncodedText PropName_CollectorDbPath = JsonEncodedText.Encode("CollectorDbPath");
        private static readonly JsonEncodedText PropName_FbsFeedDays = JsonEncodedText.Encode("FbsFeedDays");
        private static readonly JsonEncodedText PropName_FbsKizCopies = JsonEncodedText.Encode("FbsKizCopies");
        private static readonly JsonEncodedText PropName_FbsStickerCopies = JsonEncodedText.Encode("FbsStickerCopies");
        private static readonly JsonEncodedText PropName_FbsPrintPdf = JsonEncodedText.Encode("FbsPrintPdf");
        private static readonly JsonEncodedText PropName_FbsSavePdf = JsonEncodedText.Encode("FbsSavePdf");
        private static readonly JsonEncodedText PropName_FbsResumeInterrupted = JsonEncodedText.Encode("FbsResumeInterrupted");
        private static readonly JsonEncodedText PropName_FbsPrintAll = JsonEncodedText.Encode("FbsPrintAll");
        private static readonly JsonEncodedText PropName_FbsPrintPause = JsonEncodedText.Encode("FbsPrintPause");
        private static readonly JsonEncodedText PropName_FbsSaveXlsx = JsonEncodedText.Encode("FbsSaveXlsx");
        private static readonly JsonEncodedText PropName_FbsNoGtinOwnKiz = JsonEncodedText.Encode("FbsNoGtinOwnKiz");
        private static readonly JsonEncodedText PropName_ManualOnly = JsonEncodedText.Encode("ManualOnly");
        private static readonly JsonEncodedText PropName_ScannedGsCut = JsonEncodedText.Encode("ScannedGsCut");
        private static readonly JsonEncodedText PropName_ScannedGsSegments = JsonEncodedText.Encode("ScannedGsSegments");
        private static readonly JsonEncodedText PropName_ShowOnlyWbLinked = JsonEncodedText.Encode("ShowOnlyWbLinked");
        private static readonly JsonEncodedText PropName_Cabinets = JsonEncodedText.Encode("Cabinets");
        private static readonly JsonEncodedText PropName_ActiveCabinet = JsonEncodedText.Encode("ActiveCabinet");
        private static readonly JsonEncodedText PropName_ActiveCabinetId = JsonEncodedText.Encode("ActiveCabinetId");
        private static readonly JsonEncodedText PropName_NoActiveCabinet = JsonEncodedText.Encode("NoActiveCabinet");
        private static readonly JsonEncodedText PropName_QuantityZeroDone = JsonEncodedText.Encode("QuantityZeroDone");

        /// <summary>
        /// These are the options shared by every default context. Null members are always written
        /// (DefaultIgnoreCondition.Never), and the output is indented. Read-only properties are not
        /// skipped, and fields are not included.
        /// </summary>
        private static JsonSerializerOptions s_defaultOptions { get; } = new JsonSerializerOptions() { DefaultIgnoreCondition = JsonIgnoreCondition.Never, IgnoreReadOnlyFields = false, IgnoreReadOnlyProperties = false, IncludeFields = false, WriteIndented = true };

        /// <summary>
        /// A null options argument makes the base class create fresh default options. Those are not
        /// s_defaultOptions, so output from this constructor is not indented unless options are set
        /// later.
        /// </summary>
        public SettingsJsonContext() : base(null)
        {
        }

        public SettingsJsonContext(JsonSerializerOptions options) : base(options)
        {
        }

        /// <summary>
        /// Writes AppSettings as one JSON object, with its properties in the fixed order below. A
        /// null settings object is written as a JSON null and nothing else, so a saved file can
        /// hold just "null".
        /// </summary>
        private static void AppSettingsSerializeHandler(Utf8JsonWriter writer, AppSettings? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WriteBoolean(PropName_UseSandbox, value.UseSandbox/*Null check not necessary: value type*/);
            // WriteString accepts a null string and writes a JSON null. Empty and unset text
            // settings therefore stay different in the file: "" is kept as "", and null is kept as
            // null.
            writer.WriteString(PropName_OmsId, value.OmsId);
            writer.WriteString(PropName_OmsConnection, value.OmsConnection);
            writer.WriteString(PropName_ParticipantInn, value.ParticipantInn);
            writer.WriteString(PropName_ProducerInn, value.ProducerInn);
            writer.WriteString(PropName_OwnerInn, value.OwnerInn);
            writer.WriteString(PropName_ProductGroup, value.ProductGroup);
            writer.WriteString(PropName_ContactPerson, value.ContactPerson);
            writer.WriteString(PropName_ReceiptEmail, value.ReceiptEmail);
            writer.WriteString(PropName_SuzExtension, value.SuzExtension);
            writer.WriteString(PropName_CertificateThumbprint, value.CertificateThumbprint);
            writer.WriteString(PropName_HashOid, value.HashOid);
            writer.WriteString(PropName_PrinterName, value.PrinterName);
            writer.WriteString(PropName_LabelSize, value.LabelSize);
            // The numeric settings are written as plain JSON numbers. No range is checked here, so
            // a zero or negative speed, density or copy count is saved exactly as it is.
            writer.WriteNumber(PropName_LabelModule, value.LabelModule/*Null check not necessary: value type*/);
            writer.WriteNumber(PropName_PrintSpeed, value.PrintSpeed/*Null check not necessary: value type*/);
            writer.WriteNumber(PropName_PrintDensity, value.PrintDensity/*Null check not necessary: value type*/);
            writer.WriteBoolean(PropName_LabelPrintViaDriver, value.LabelPrintViaDriver/*Null check not necessary: value type*/);
            writer.WriteBoolean(PropName_LabelPickUseArticle, value.LabelPickUseArticle/*Null check not necessary: value type*/);
            writer.WriteBoolean(PropName_LabelPickSticker, value.LabelPickSticker/*Null check not necessary: value type*/);
            writer.WriteBoolean(PropName_OrderSavePdf, value.OrderSavePdf/*Null check not necessary: value type*/);
            writer.WriteBoolean(PropName_OrderPrintPdf, value.OrderPrintPdf/*Null check not necessary: value type*/);
            writer.WriteBoolean(PropName_OrderSaveXlsx, value.OrderSaveXlsx/*Null check not necessary: value type*/);
            writer.WriteBoolean(PropName_OrderNoPrint, value.OrderNoPrint/*Null check not necessary: value type*/);
            writer.WriteBoolean(PropName_OrderTwoLabels, value.OrderTwoLabels/*Null check not necessary: value type*/);
            writer.WriteBoolean(PropName_OrderNoBarcode, value.OrderNoBarcode/*Null check not necessary: value type*/);
            writer.WriteBoolean(PropName_OrderGtinAsBarcode, value.OrderGtinAsBarcode/*Null check not necessary: value type*/);
            writer.WriteBoolean(PropName_OrderPrintPause, value.OrderPrintPause/*Null check not necessary: value type*/);
            writer.WriteString(PropName_WbToken, value.WbToken);
            writer.WriteString(PropName_CollectorDbPath, value.CollectorDbPath);
            writer.WriteNumber(PropName_FbsFeedDays, value.FbsFeedDays/*Null check not necessary: value type*/);
            writer.WriteNumber(PropName_FbsKizCopies, value.FbsKizCopies/*Null check not necessary: value type*/);
            writer.WriteNumber(PropName_FbsStickerCopies, value.FbsStickerCopies/*Null check not necessary: value type*/);
            writer.WriteBoolean(PropName_FbsPrintPdf, value.FbsPrintPdf/*Null check not necessary: value type*/);
            writer.WriteBoolean(PropName_FbsSavePdf, value.FbsSavePdf/*Null check not necessary: value type*/);
            writer.WriteBoolean(PropName_FbsResumeInterrupted, value.FbsResumeInterrupted/*Null check not necessary: value type*/);
            writer.WriteBoolean(PropName_FbsPrintAll, value.FbsPrintAll/*Null check not necessary: value type*/);
            writer.WriteBoolean(PropName_FbsPrintPause, value.FbsPrintPause/*Null check not necessary: value type*/);
            writer.WriteBoolean(PropName_FbsSaveXlsx, value.FbsSaveXlsx/*Null check not necessary: value type*/);
            writer.WriteBoolean(PropName_FbsNoGtinOwnKiz, value.FbsNoGtinOwnKiz/*Null check not necessary: value type*/);
            writer.WriteBoolean(PropName_ManualOnly, value.ManualOnly/*Null check not necessary: value type*/);
            writer.WriteBoolean(PropName_ScannedGsCut, value.ScannedGsCut/*Null check not necessary: value type*/);
            writer.WriteString(PropName_ScannedGsSegments, value.ScannedGsSegments);
            writer.WriteBoolean(PropName_ShowOnlyWbLinked, value.ShowOnlyWbLinked/*Null check not necessary: value type*/);
            // Cabinets is written as a property name followed by a value that the list handler
            // writes. Writing the name first is required, because inside an object the writer
            // rejects a value that has no name before it.
            writer.WritePropertyName(PropName_Cabinets);
            // The list handler has to write exactly one JSON value here, an array or null. If it
            // wrote nothing, the next WriteString would leave this property without a value and
            // the writer would throw.
            ListCabinetSerializeHandler(writer, value.Cabinets);
            writer.WriteString(PropName_ActiveCabinet, value.ActiveCabinet);
            writer.WriteString(PropName_ActiveCabinetId, value.ActiveCabinetId);
            writer.WriteBoolean(PropName_NoActiveCabinet, value.NoActiveCabinet/*Null check not necessary: value type*/);
            writer.WriteBoolean(PropName_QuantityZeroDone, value.QuantityZeroDone/*Null check not necessary: value type*/);
            writer.WriteEndObject();
        }
        /// <summary>
        /// These names belong to the goods, cabinet and cabinet settings writers that share this
        /// context. Keys that several types use, such as "Name" or "Id", are defined only once and
        /// shared.
        /// </summary>
        private static readonly JsonEncodedText PropName_Gtin = JsonEncodedText.Encode("Gtin");
        private static readonly JsonEncodedText PropName_Name = JsonEncodedText.Encode("Name");
        private static readonly JsonEncodedText PropName_Tnved = JsonEncodedText.Encode("Tnved");
        private static readonly JsonEncodedText PropName_DocType = JsonEncodedText.Encode("DocType");
        private static readonly JsonEncodedText PropName_DocNumber = JsonEncodedText.Encode("DocNumber");
        private static readonly JsonEncodedText PropName_DocDate = JsonEncodedText.Encode("DocDate");
        private static readonly JsonEncodedText PropName_Favorite = JsonEncodedText.Encode("Favorite");
        private static readonly JsonEncodedText PropName_Hidden = JsonEncodedText.Encode("Hidden");
        private static readonly JsonEncodedText PropName_NoKizOrder = JsonEncodedText.Encode("NoKizOrder");
        private static readonly JsonEncodedText PropName_Quantity = JsonEncodedText.Encode("Quantity");
        private static readonly JsonEncodedText PropName_Barcodes = JsonEncodedText.Encode("Barcodes");
        private static readonly JsonEncodedText PropName_ManualBarcode = JsonEncodedText.Encode("ManualBarcode");
        private static readonly JsonEncodedText PropName_ChosenBarcode = JsonEncodedText.Encode("ChosenBarcode");
        private static readonly JsonEncodedText PropName_ManualBarcodeOverride = JsonEncodedText.Encode("ManualBarcodeOverride");
        private static readonly JsonEncodedText PropName_WbArticle = JsonEncodedText.Encode("WbArticle");
        private static readonly JsonEncodedText PropName_WbNmId = JsonEncodedText.Encode("WbNmId");
        private static readonly JsonEncodedText PropName_WbName = JsonEncodedText.Encode("WbName");
        private static readonly JsonEncodedText PropName_IsSet = JsonEncodedText.Encode("IsSet");
        private static readonly JsonEncodedText PropName_IsKit = JsonEncodedText.Encode("IsKit");
        private static readonly JsonEncodedText PropName_SetComposition = JsonEncodedText.Encode("SetComposition");
        private static readonly JsonEncodedText PropName_Id = JsonEncodedText.Encode("Id");
        private static readonly JsonEncodedText PropName_WbTokenPrint = JsonEncodedText.Encode("WbTokenPrint");
        private static readonly JsonEncodedText PropName_CertificateInn = JsonEncodedText.Encode("CertificateInn");
        private static readonly JsonEncodedText PropName_Settings = JsonEncodedText.Encode("Settings");
        private static readonly JsonEncodedText PropName_Captured = JsonEncodedText.Encode("Captured");

        /// <summary>
        /// The default context is created lazily on first use. It is given a copy of the shared
        /// options, so any change made to its Options does not reach s_defaultOptions. The ??= is
        /// not locked, so two threads may each build a context at the same moment, and one of them
        /// wins.
        /// </summary>
        public static SettingsJsonContext Default => s_defaultContext ??= new SettingsJsonContext(new JsonSerializerOptions(s_defaultOptions));

        /// <summary>
        /// This looks for a converter that the caller added to the options at runtime, taking the
        /// first match in list order. It returns null when no converter can handle the type.
        /// </summary>
        private JsonConverter? GetRuntimeProvidedCustomConverter(Type type)
        {
            System.Collections.Generic.IList<JsonConverter> converters = Options.Converters;
            for (int i = 0; i < converters.Count; i++)
            {
                JsonConverter converter = converters[i];
                if (converter.CanConvert(type))
                {
                    JsonConverterFactory? factory = converter as JsonConverterFactory;
                    if (factory != null)
                    {
                        // A factory is resolved into the real converter for this one type. A
                        // factory that returns null or another factory cannot be used, so the
                        // error is raised here, when the type is first looked up, and not later
                        // during a write.
                        converter = factory.CreateConverter(type, Options);
                        if (converter == null || converter is JsonConverterFactory)
                        {
                            throw new InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                        }
                    }
                    return converter;
                }
            }
            return null;
        }

        /// <summary>
        /// This maps each settings type to its metadata by exact type match. Any other type,
        /// including subclasses and other collection types, returns null, and the serializer then
        /// reports that type as not supported by this context.
        /// </summary>
        public override JsonTypeInfo? GetTypeInfo(Type type)
        {
            if (type == typeof(AppSettings))
            {
                return this.AppSettings;
            }
            if (type == typeof(GoodsItem))
            {
                return this.GoodsItem;
            }
            // Only List<GoodsItem> is matched here. A GoodsItem[] or an IEnumerable<GoodsItem>
            // does not match, and returns null.
            if (type == typeof(System.Collections.Generic.List<GoodsItem>))
            {
                return ListGoodsItem;
            }
            if (type == typeof(Cabinet))
            {
                return this.Cabinet;
            }
            if (type == typeof(System.Collections.Generic.List<Cabinet>))
            {
                return ListCabinet;
            }
            if (type == typeof(CabinetSettings))
            {
                return this.CabinetSettings;
            }
            return null;
        }

        /// <summary>
        /// The generated code uses this property to check whether the options passed in agree with
        /// the defaults it was built for. It is set to the shared instance itself, not to a copy.
        /// </summary>
        protected override JsonSerializerOptions GeneratedSerializerOptions { get; } = s_defaultOptions;
    }
}
