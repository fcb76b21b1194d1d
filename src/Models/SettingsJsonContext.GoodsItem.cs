/*
 * Describes every property of GoodsItem to System.Text.Json so that GoodsItem objects can be read
 * from and written to JSON. GoodsItemPropInit builds one descriptor per property. Each descriptor
 * pairs the property name with the shared type info for string, bool, int or List<string>, taken
 * from the SettingsJsonContext instance. It also carries either a getter/setter pair or an Always
 * ignore rule. Twenty-three of the 39 properties round-trip through JSON. The other sixteen have
 * no accessors and are marked ignored, so they are neither written nor filled in when JSON is
 * read.
 */
namespace GalviVik.Models {
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    
    
    /// <summary>
    /// Source-generated JSON metadata for app settings models.
    /// </summary>
    public partial class SettingsJsonContext : JsonSerializerContext {
        
        /// <summary>
        /// Builds and returns a new array of 39 property descriptors on each call. Slot i holds the
        /// descriptor built from info i, so the array order runs from Gtin at slot 0 to SetKindRu
        /// at slot 38. The serialized properties are emitted in that order. For example, Gtin is
        /// written before Name, and SetComposition is the last written property. The context
        /// argument must be a SettingsJsonContext, because the typed type-info members are reached
        /// through it.
        /// </summary>
        private static JsonPropertyInfo[] GoodsItemPropInit(JsonSerializerContext context) {
            // The cast gives access to the typed members String, Boolean, Int32 and ListString,
            // which each descriptor uses as its PropertyTypeInfo. Passing any other
            // JsonSerializerContext makes this cast throw InvalidCastException before any
            // descriptor is built.
            SettingsJsonContext typedContext = ((SettingsJsonContext)(context));
            // Every CreatePropertyInfo call below receives this same options instance. Wherever a
            // descriptor leaves Converter, IgnoreCondition or NumberHandling null, or leaves
            // JsonPropertyName null, the options' converters, default ignore condition, number
            // handling and naming policy decide the outcome instead.
            JsonSerializerOptions options = context.Options;
            // The length 39 matches the slots filled below, indices 0 through 38, each assigned
            // exactly once. Adding a property to GoodsItem means growing this length and adding a
            // block; a slot left unassigned would stay null in the returned array.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[39];
            // Gtin sets the pattern for the persisted string properties. The getter and setter are
            // static lambdas that capture nothing and cast the boxed object to GoodsItem, so they
            // throw if handed any other type. JsonPropertyName is null, so the JSON name is "Gtin"
            // passed through the options' naming policy, or exactly "Gtin" when there is none.
            // Converter is null, so the string converter comes from typedContext.String.
            JsonPropertyInfoValues<string> info0 = new JsonPropertyInfoValues<string>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.String,
                Converter = null,
                Getter = static (obj) => ((GoodsItem)(obj)).Gtin,
                Setter = static (obj, value) => ((GoodsItem)(obj)).Gtin = ((string)(value)),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Gtin",
                JsonPropertyName = null,
            };
            // CreatePropertyInfo merges the options with the values in info0 into the
            // JsonPropertyInfo that the serializer actually uses. Editing info0 after this line
            // has no effect on properties[0].
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // Name is written and read like Gtin. A JSON null for "Name" reaches the setter as a
            // null string, which is assigned as is, because nothing here checks for null.
            JsonPropertyInfoValues<string> info1 = new JsonPropertyInfoValues<string>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.String,
                Converter = null,
                Getter = static (obj) => ((GoodsItem)(obj)).Name,
                Setter = static (obj, value) => ((GoodsItem)(obj)).Name = ((string)(value)),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
            };
            // Stored at slot 1, so Name is written right after Gtin.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            // Tnved is a plain persisted string. A JSON number in its place fails on reading,
            // because the string converter only accepts JSON strings or null.
            JsonPropertyInfoValues<string> info2 = new JsonPropertyInfoValues<string>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.String,
                Converter = null,
                Getter = static (obj) => ((GoodsItem)(obj)).Tnved,
                Setter = static (obj, value) => ((GoodsItem)(obj)).Tnved = ((string)(value)),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Tnved",
                JsonPropertyName = null,
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            // DocType, DocNumber and DocDate in the next three blocks are all typed as string.
            // DocDate is therefore kept as whatever text the JSON holds, with no date parsing or
            // format check in this path.
            JsonPropertyInfoValues<string> info3 = new JsonPropertyInfoValues<string>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.String,
                Converter = null,
                Getter = static (obj) => ((GoodsItem)(obj)).DocType,
                Setter = static (obj, value) => ((GoodsItem)(obj)).DocType = ((string)(value)),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DocType",
                JsonPropertyName = null,
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            // DocNumber is stored as text, so a value such as "007" keeps its leading zeros
            // through a write and read.
            JsonPropertyInfoValues<string> info4 = new JsonPropertyInfoValues<string>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.String,
                Converter = null,
                Getter = static (obj) => ((GoodsItem)(obj)).DocNumber,
                Setter = static (obj, value) => ((GoodsItem)(obj)).DocNumber = ((string)(value)),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DocNumber",
                JsonPropertyName = null,
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<string>(options, info4);
            // DocDate goes through typedContext.String rather than a date type, so any string,
            // including an empty one, is accepted on reading.
            JsonPropertyInfoValues<string> info5 = new JsonPropertyInfoValues<string>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.String,
                Converter = null,
                Getter = static (obj) => ((GoodsItem)(obj)).DocDate,
                Setter = static (obj, value) => ((GoodsItem)(obj)).DocDate = ((string)(value)),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DocDate",
                JsonPropertyName = null,
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<string>(options, info5);
            // ProducerInn, OwnerInn and ParticipantInn are three separate persisted strings.
            // Nothing in these descriptors ties their values together or checks them against one
            // another.
            JsonPropertyInfoValues<string> info6 = new JsonPropertyInfoValues<string>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.String,
                Converter = null,
                Getter = static (obj) => ((GoodsItem)(obj)).ProducerInn,
                Setter = static (obj, value) => ((GoodsItem)(obj)).ProducerInn = ((string)(value)),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ProducerInn",
                JsonPropertyName = null,
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo<string>(options, info6);
            // OwnerInn uses the same getter/setter pattern, cast to GoodsItem, with the JSON name
            // derived from "OwnerInn".
            JsonPropertyInfoValues<string> info7 = new JsonPropertyInfoValues<string>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.String,
                Converter = null,
                Getter = static (obj) => ((GoodsItem)(obj)).OwnerInn,
                Setter = static (obj, value) => ((GoodsItem)(obj)).OwnerInn = ((string)(value)),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OwnerInn",
                JsonPropertyName = null,
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo<string>(options, info7);
            // ParticipantInn is the last of the string block that starts at slot 0. Slots 0–8 are
            // all persisted strings.
            JsonPropertyInfoValues<string> info8 = new JsonPropertyInfoValues<string>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.String,
                Converter = null,
                Getter = static (obj) => ((GoodsItem)(obj)).ParticipantInn,
                Setter = static (obj, value) => ((GoodsItem)(obj)).ParticipantInn = ((string)(value)),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ParticipantInn",
                JsonPropertyName = null,
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo<string>(options, info8);
            // Favorite is the first bool and uses typedContext.Boolean. Only JSON true or false is
            // read into it; a quoted "true" fails with the standard bool converter. A GoodsItem
            // with Favorite true writes "Favorite":true.
            JsonPropertyInfoValues<bool> info9 = new JsonPropertyInfoValues<bool>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.Boolean,
                Converter = null,
                Getter = static (obj) => ((GoodsItem)(obj)).Favorite,
                Setter = static (obj, value) => ((GoodsItem)(obj)).Favorite = ((bool)(value)),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Favorite",
                JsonPropertyName = null,
            };
            // Stored at slot 9, between the persisted strings and the ignored FavoriteDraft.
            properties[9] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info9);
            // FavoriteDraft is the first ignored entry. Getter and Setter are null and
            // IgnoreCondition is Always, so the serializer neither writes it nor assigns it from
            // JSON. For example, an item with Favorite true and FavoriteDraft true writes only
            // "Favorite":true. After reading, FavoriteDraft keeps whatever value a newly created
            // GoodsItem starts with.
            JsonPropertyInfoValues<bool> info10 = new JsonPropertyInfoValues<bool>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.Boolean,
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FavoriteDraft",
                JsonPropertyName = null,
            };
            // The ignored descriptor still occupies a slot, so the array keeps one entry per
            // GoodsItem property even though this one carries no accessors.
            properties[10] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info10);
            // Hidden is persisted as a plain bool with the same shape as Favorite. With
            // IgnoreCondition null, a false value is still written unless the options' default
            // ignore condition says otherwise.
            JsonPropertyInfoValues<bool> info11 = new JsonPropertyInfoValues<bool>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.Boolean,
                Converter = null,
                Getter = static (obj) => ((GoodsItem)(obj)).Hidden,
                Setter = static (obj, value) => ((GoodsItem)(obj)).Hidden = ((bool)(value)),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Hidden",
                JsonPropertyName = null,
            };
            properties[11] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info11);
            // NoKizOrder is a persisted bool read and written through its own getter and setter.
            JsonPropertyInfoValues<bool> info12 = new JsonPropertyInfoValues<bool>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.Boolean,
                Converter = null,
                Getter = static (obj) => ((GoodsItem)(obj)).NoKizOrder,
                Setter = static (obj, value) => ((GoodsItem)(obj)).NoKizOrder = ((bool)(value)),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "NoKizOrder",
                JsonPropertyName = null,
            };
            properties[12] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info12);
            // Quantity is the only int, using typedContext.Int32. NumberHandling is null, so the
            // options decide whether quoted numbers are allowed. Under default options, 3 reads
            // fine, while "3", 2.5 or 3000000000 (above Int32.MaxValue) fail when reading.
            JsonPropertyInfoValues<int> info13 = new JsonPropertyInfoValues<int>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.Int32,
                Converter = null,
                Getter = static (obj) => ((GoodsItem)(obj)).Quantity,
                Setter = static (obj, value) => ((GoodsItem)(obj)).Quantity = ((int)(value)),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Quantity",
                JsonPropertyName = null,
            };
            // Stored at slot 13. QuantityText at slot 24 is ignored, so only this numeric form
            // reaches JSON.
            properties[13] = JsonMetadataServices.CreatePropertyInfo<int>(options, info13);
            // Barcodes is the only persisted collection, described by typedContext.ListString. The
            // getter hands the serializer the item's live list. On reading, the setter replaces
            // the whole list with the newly built one, and a JSON null sets it to null. For
            // example, ["a","b"] writes as "Barcodes":["a","b"].
            JsonPropertyInfoValues<global::System.Collections.Generic.List<string>> info14 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<string>>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.ListString,
                Converter = null,
                Getter = static (obj) => ((GoodsItem)(obj)).Barcodes,
                Setter = static (obj, value) => ((GoodsItem)(obj)).Barcodes = ((global::System.Collections.Generic.List<string>)(value)),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Barcodes",
                JsonPropertyName = null,
            };
            // The generic argument here must match info14's type; otherwise the descriptor and the
            // accessor lambdas would disagree on the value type.
            properties[14] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<string>>(options, info14);
            // BarcodesText is ignored. Barcodes is the stored form of the item's barcodes, and
            // this string is never written or read.
            JsonPropertyInfoValues<string> info15 = new JsonPropertyInfoValues<string>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.String,
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BarcodesText",
                JsonPropertyName = null,
            };
            properties[15] = JsonMetadataServices.CreatePropertyInfo<string>(options, info15);
            // ManualBarcode, ChosenBarcode and ManualBarcodeOverride in the next three blocks are
            // independent persisted strings. These descriptors impose no rule that one depends on
            // another.
            JsonPropertyInfoValues<string> info16 = new JsonPropertyInfoValues<string>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.String,
                Converter = null,
                Getter = static (obj) => ((GoodsItem)(obj)).ManualBarcode,
                Setter = static (obj, value) => ((GoodsItem)(obj)).ManualBarcode = ((string)(value)),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ManualBarcode",
                JsonPropertyName = null,
            };
            properties[16] = JsonMetadataServices.CreatePropertyInfo<string>(options, info16);
            // ChosenBarcode round-trips as text. A null value is written as JSON null unless the
            // options' default ignore condition drops nulls.
            JsonPropertyInfoValues<string> info17 = new JsonPropertyInfoValues<string>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.String,
                Converter = null,
                Getter = static (obj) => ((GoodsItem)(obj)).ChosenBarcode,
                Setter = static (obj, value) => ((GoodsItem)(obj)).ChosenBarcode = ((string)(value)),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ChosenBarcode",
                JsonPropertyName = null,
            };
            properties[17] = JsonMetadataServices.CreatePropertyInfo<string>(options, info17);
            // ManualBarcodeOverride is persisted the same way as ManualBarcode, through its own
            // getter and setter.
            JsonPropertyInfoValues<string> info18 = new JsonPropertyInfoValues<string>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.String,
                Converter = null,
                Getter = static (obj) => ((GoodsItem)(obj)).ManualBarcodeOverride,
                Setter = static (obj, value) => ((GoodsItem)(obj)).ManualBarcodeOverride = ((string)(value)),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ManualBarcodeOverride",
                JsonPropertyName = null,
            };
            properties[18] = JsonMetadataServices.CreatePropertyInfo<string>(options, info18);
            // BarcodeChoices is a List<string> like Barcodes but ignored. It is neither written
            // nor assigned on reading, so only Barcodes carries list data into JSON.
            JsonPropertyInfoValues<global::System.Collections.Generic.List<string>> info19 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<string>>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.ListString,
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BarcodeChoices",
                JsonPropertyName = null,
            };
            properties[19] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<string>>(options, info19);
            // ShowBarcodeChoice and ShowSingleBarcode in the next two blocks are ignored bools.
            // Their values never appear in JSON.
            JsonPropertyInfoValues<bool> info20 = new JsonPropertyInfoValues<bool>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.Boolean,
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ShowBarcodeChoice",
                JsonPropertyName = null,
            };
            properties[20] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info20);
            // Another Always-ignored bool with null accessors, so reading JSON that happens to
            // contain "ShowSingleBarcode" does not set it.
            JsonPropertyInfoValues<bool> info21 = new JsonPropertyInfoValues<bool>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.Boolean,
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ShowSingleBarcode",
                JsonPropertyName = null,
            };
            properties[21] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info21);
            // DefaultBarcode is the only descriptor with IsPublic set to false. With
            // HasJsonInclude false and IgnoreCondition Always, it is neither written nor read.
            JsonPropertyInfoValues<string> info22 = new JsonPropertyInfoValues<string>() {
                IsProperty = true,
                IsPublic = false,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.String,
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DefaultBarcode",
                JsonPropertyName = null,
            };
            properties[22] = JsonMetadataServices.CreatePropertyInfo<string>(options, info22);
            // SelectedBarcode is ignored, unlike ChosenBarcode at slot 17, which is the persisted
            // string.
            JsonPropertyInfoValues<string> info23 = new JsonPropertyInfoValues<string>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.String,
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SelectedBarcode",
                JsonPropertyName = null,
            };
            properties[23] = JsonMetadataServices.CreatePropertyInfo<string>(options, info23);
            // QuantityText is ignored, so text and number cannot disagree in stored JSON; only
            // Quantity is saved.
            JsonPropertyInfoValues<string> info24 = new JsonPropertyInfoValues<string>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.String,
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "QuantityText",
                JsonPropertyName = null,
            };
            properties[24] = JsonMetadataServices.CreatePropertyInfo<string>(options, info24);
            // Selected is ignored, so an item selected at save time reads back with the value a
            // new GoodsItem starts with.
            JsonPropertyInfoValues<bool> info25 = new JsonPropertyInfoValues<bool>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.Boolean,
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Selected",
                JsonPropertyName = null,
            };
            properties[25] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info25);
            // HasWbLink is an ignored bool. WbArticle and WbNmId, which are persisted, are what
            // JSON keeps.
            JsonPropertyInfoValues<bool> info26 = new JsonPropertyInfoValues<bool>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.Boolean,
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HasWbLink",
                JsonPropertyName = null,
            };
            properties[26] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info26);
            // Marked is ignored and has no getter or setter here.
            JsonPropertyInfoValues<bool> info27 = new JsonPropertyInfoValues<bool>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.Boolean,
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Marked",
                JsonPropertyName = null,
            };
            properties[27] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info27);
            // Display is an ignored string, so no "Display" key is written.
            JsonPropertyInfoValues<string> info28 = new JsonPropertyInfoValues<string>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.String,
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Display",
                JsonPropertyName = null,
            };
            properties[28] = JsonMetadataServices.CreatePropertyInfo<string>(options, info28);
            // WbArticle is a persisted string. A JSON number in its place fails on reading,
            // because only JSON strings or null map to string.
            JsonPropertyInfoValues<string> info29 = new JsonPropertyInfoValues<string>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.String,
                Converter = null,
                Getter = static (obj) => ((GoodsItem)(obj)).WbArticle,
                Setter = static (obj, value) => ((GoodsItem)(obj)).WbArticle = ((string)(value)),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WbArticle",
                JsonPropertyName = null,
            };
            properties[29] = JsonMetadataServices.CreatePropertyInfo<string>(options, info29);
            // WbNmId is held as a string, so it is written quoted. For example, an item whose
            // WbNmId is "12345" writes "WbNmId":"12345", not a bare number.
            JsonPropertyInfoValues<string> info30 = new JsonPropertyInfoValues<string>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.String,
                Converter = null,
                Getter = static (obj) => ((GoodsItem)(obj)).WbNmId,
                Setter = static (obj, value) => ((GoodsItem)(obj)).WbNmId = ((string)(value)),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WbNmId",
                JsonPropertyName = null,
            };
            properties[30] = JsonMetadataServices.CreatePropertyInfo<string>(options, info30);
            // WbName is the last persisted member of the Wb group. WbColor and WbSize that follow
            // are ignored.
            JsonPropertyInfoValues<string> info31 = new JsonPropertyInfoValues<string>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.String,
                Converter = null,
                Getter = static (obj) => ((GoodsItem)(obj)).WbName,
                Setter = static (obj, value) => ((GoodsItem)(obj)).WbName = ((string)(value)),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WbName",
                JsonPropertyName = null,
            };
            properties[31] = JsonMetadataServices.CreatePropertyInfo<string>(options, info31);
            // WbColor is ignored, so it is not restored from JSON even though WbArticle, WbNmId
            // and WbName are.
            JsonPropertyInfoValues<string> info32 = new JsonPropertyInfoValues<string>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.String,
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WbColor",
                JsonPropertyName = null,
            };
            properties[32] = JsonMetadataServices.CreatePropertyInfo<string>(options, info32);
            // WbSize is ignored in the same way as WbColor.
            JsonPropertyInfoValues<string> info33 = new JsonPropertyInfoValues<string>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.String,
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WbSize",
                JsonPropertyName = null,
            };
            properties[33] = JsonMetadataServices.CreatePropertyInfo<string>(options, info33);
            // IsSet and IsKit in the next two blocks are separate persisted bools. Both can be
            // true at once, because nothing here relates them.
            JsonPropertyInfoValues<bool> info34 = new JsonPropertyInfoValues<bool>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.Boolean,
                Converter = null,
                Getter = static (obj) => ((GoodsItem)(obj)).IsSet,
                Setter = static (obj, value) => ((GoodsItem)(obj)).IsSet = ((bool)(value)),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsSet",
                JsonPropertyName = null,
            };
            properties[34] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info34);
            // IsKit uses typedContext.Boolean and its own getter and setter, like IsSet.
            JsonPropertyInfoValues<bool> info35 = new JsonPropertyInfoValues<bool>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.Boolean,
                Converter = null,
                Getter = static (obj) => ((GoodsItem)(obj)).IsKit,
                Setter = static (obj, value) => ((GoodsItem)(obj)).IsKit = ((bool)(value)),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsKit",
                JsonPropertyName = null,
            };
            properties[35] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info35);
            // SetComposition is the last persisted property in the array, stored as free text.
            JsonPropertyInfoValues<string> info36 = new JsonPropertyInfoValues<string>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.String,
                Converter = null,
                Getter = static (obj) => ((GoodsItem)(obj)).SetComposition,
                Setter = static (obj, value) => ((GoodsItem)(obj)).SetComposition = ((string)(value)),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SetComposition",
                JsonPropertyName = null,
            };
            properties[36] = JsonMetadataServices.CreatePropertyInfo<string>(options, info36);
            // HasSetComposition is an ignored bool. Only SetComposition at slot 36 is written, so
            // this flag does not come from JSON on reading.
            JsonPropertyInfoValues<bool> info37 = new JsonPropertyInfoValues<bool>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.Boolean,
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HasSetComposition",
                JsonPropertyName = null,
            };
            properties[37] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info37);
            // SetKindRu is the final descriptor and ignored, making it the sixteenth Always entry.
            // That leaves 23 of the 39 slots serialized.
            JsonPropertyInfoValues<string> info38 = new JsonPropertyInfoValues<string>() {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GoodsItem),
                PropertyTypeInfo = typedContext.String,
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SetKindRu",
                JsonPropertyName = null,
            };
            properties[38] = JsonMetadataServices.CreatePropertyInfo<string>(options, info38);
            // Hands back all 39 descriptors, ignored ones included. Each entry's IgnoreCondition,
            // not its absence from the array, is what keeps a property out of JSON.
            return properties;
        }
    }
}
