/*
 * Resolves abstract icon symbols to Fluent System icon font glyphs. A static catalog holds a
 * regular glyph and a filled glyph for each symbol, and each glyph carries its resource key, its
 * private-use codepoint and the string to render. Get looks up a symbol and a style in that
 * catalog. ForDevicePlatform turns a platform name into a symbol that can then be passed to Get,
 * and All lists every symbol with both of its glyphs. The catalog is built once, when the static
 * class is first initialized, and the shown code only reads it after that.
 */
namespace Galvanor.Models;

/// <summary>
/// Microsoft Fluent System icon symbols, mapped to the same codepoints as the FluentIcons.Avalonia
/// icon font (FluentSystemIcons-*.ttf). We don't take a NuGet dependency on FluentIcons.Avalonia
/// because that package targets net9.0 only and fails to restore on this project's net10.0 TFM
/// (NU1202). Glyph bytes are copied from its bundled IconsDictionary-*.axaml resource files.
/// </summary>
public enum FluentIconSymbol
{
    /// <summary>
    /// Declaration order sets each member's underlying value and therefore the order of
    /// FluentIcons.All. Every member needs a matching Catalog entry, or building All throws and
    /// type initialization of FluentIcons fails for every caller.
    /// </summary>
    Shield,
    ShieldCheckmark,
    ShieldCheckmarkSmall,
    ShieldError,
    Settings,
    PersonCircle,
    ArrowSync,
    BranchFork,
    ChevronRight,
    ChevronDown,
    ChevronLeft,
    ArrowLeft,
    ArrowRight,
    Checkmark,
    CheckmarkCircle,
    Dismiss,
    DismissSmall,
    DismissLarge,
    DismissCircle,
    DismissCircleLarge,
    ErrorCircle,
    Warning,
    WarningLarge,
    Info,
    QuestionCircle,
    DocumentText,
    Gavel,
    Key,
    LockClosed,
    SignOut,
    Delete,
    Phone,
    Laptop,
    Desktop,
    Apps,
    Grid,
    AppGeneric,
    Globe,
    /// <summary>Regular +add_circle_20 — starter/blank scene tile badge.</summary>
    AddCircle,
    /// <summary>Regular search_20 — search input prefix.</summary>
    Search,
    /// <summary>Regular eye_20 — secret field: show.</summary>
    Eye,
    /// <summary>Regular eye_off_20 — secret field: hide.</summary>
    EyeOff,
    /// <summary>Regular open_16 — settings footer CTA: launch external app or settings surface.</summary>
    Open,
    /// <summary>Regular copy_16 — terminal copy action.</summary>
    Copy,
    /// <summary>Regular folder_open_20 — attachment chip: reveal staged file in the OS file manager.</summary>
    FolderOpen,
    /// <summary>Regular arrow_download_20 — prerequisite flow: launch bundled installer.</summary>
    ArrowDownload,
    /// <summary>Regular arrow_download_24 — update/GeoIP download button glyph.</summary>
    ArrowDownloadLarge,
    /// <summary>Regular arrow_clockwise_20 — update-available chip: relaunch after update.</summary>
    ArrowClockwise,
}

/// <summary>
/// Chooses which half of a catalog pair Get returns, and is recorded on each glyph so the two
/// halves stay distinguishable.
/// </summary>
public enum FluentIconStyle
{
    /// <summary>
    /// Regular has value 0, so it is both default(FluentIconStyle) and the default argument of Get.
    /// </summary>
    Regular,
    Filled,
}

/// <summary>
/// A resolved Fluent icon glyph: the generated class/key identity plus the PUA codepoint that the
/// FluentSystemIcons-* font uses for it.
/// </summary>
public readonly record struct FluentIconGlyph(string Key, int Codepoint, FluentIconStyle Style)
{
    /// <summary>
    /// Computed once, when the struct is constructed, by converting the codepoint with
    /// ConvertFromUtf32. For example, 0xf6be lies in the Basic Multilingual Plane, so it yields a
    /// one-char string. A codepoint in the surrogate range or above 0x10FFFF would throw
    /// ArgumentOutOfRangeException at construction. Because Text is a get-only auto-property with
    /// an initializer, its backing field takes part in record equality along with Key, Codepoint
    /// and Style.
    /// </summary>
    public string Text { get; } = char.ConvertFromUtf32(Codepoint);
}

public static class FluentIcons
{
    /// <summary>
    /// Looks up the symbol's (Regular, Filled) pair and returns one half of it; no glyph is built
    /// per call, because the pair already exists in the catalog.
    /// </summary>
    public static FluentIconGlyph Get(FluentIconSymbol symbol, FluentIconStyle style = FluentIconStyle.Regular)
    {
        // The dictionary indexer throws KeyNotFoundException for a value with no entry, such as an
        // integer cast to FluentIconSymbol outside the declared members.
        var (regular, filled) = Catalog[symbol];
        // Only Filled selects the filled glyph; Regular and any undeclared style value fall back
        // to the regular one. For ArrowSync both halves use codepoint 0xf191, so the returned Text
        // is the same either way and only Key and Style differ.
        return style == FluentIconStyle.Filled ? filled : regular;
    }

    /// <summary>
    /// Lower-cases with the invariant culture, so "iOS" and "Windows" match their arms. A null
    /// platform makes the switch input null, which matches no constant arm and so reaches the
    /// discard arm. Unrecognized names such as "freebsd" also get Laptop, the same symbol as
    /// "macos". The result is a symbol, not a glyph, so a caller still chooses the style through
    /// Get.
    /// </summary>
    public static FluentIconSymbol ForDevicePlatform(string platform) => platform?.ToLowerInvariant() switch
    {
        "ios" or "android" => FluentIconSymbol.Phone,
        "macos" => FluentIconSymbol.Laptop,
        "windows" or "linux" => FluentIconSymbol.Desktop,
        _ => FluentIconSymbol.Laptop,
    };

    /// <summary>
    /// Each symbol maps to a (Regular, Filled) pair whose keys follow
    /// ic_fluent_&lt;name&gt;_&lt;size&gt;_&lt;style&gt;. The size segment separates variants:
    /// DismissSmall uses 12, Dismiss 16 and DismissLarge 20. Several pairs reuse one codepoint for
    /// both styles, for example Delete at 0xf34c. The indexer-style initializer overwrites on a
    /// duplicate key instead of throwing. Static initializers run in textual order, so this field
    /// must stay above All, whose initializer reads it and enumerates symbols in ascending
    /// underlying value.
    /// </summary>
    private static readonly Dictionary<FluentIconSymbol, (FluentIconGlyph Regular, FluentIconGlyph Filled)> Catalog = new()
    {
        [FluentIconSymbol.Shield] = (new("ic_fluent_shield_20_regular", 0xf6be, FluentIconStyle.Regular), new("ic_fluent_shield_20_filled", 0xf6c7, FluentIconStyle.Filled)),
        [FluentIconSymbol.ShieldCheckmark] = (new("ic_fluent_shield_checkmark_24_regular", 0xeac9, FluentIconStyle.Regular), new("ic_fluent_shield_checkmark_24_filled", 0xead2, FluentIconStyle.Filled)),
        [FluentIconSymbol.ShieldCheckmarkSmall] = (new("ic_fluent_shield_checkmark_20_regular", 0xeac8, FluentIconStyle.Regular), new("ic_fluent_shield_checkmark_20_filled", 0xead1, FluentIconStyle.Filled)),
        [FluentIconSymbol.ShieldError] = (new("ic_fluent_shield_error_20_regular", 0xf6c2, FluentIconStyle.Regular), new("ic_fluent_shield_error_20_filled", 0xf6cb, FluentIconStyle.Filled)),
        [FluentIconSymbol.Settings] = (new("ic_fluent_settings_20_regular", 0xf6a9, FluentIconStyle.Regular), new("ic_fluent_settings_20_filled", 0xf6b2, FluentIconStyle.Filled)),
        [FluentIconSymbol.PersonCircle] = (new("ic_fluent_person_circle_20_regular", 0xe928, FluentIconStyle.Regular), new("ic_fluent_person_circle_20_filled", 0xe93a, FluentIconStyle.Filled)),
        [FluentIconSymbol.ArrowSync] = (new("ic_fluent_arrow_sync_24_regular", 0xf191, FluentIconStyle.Regular), new("ic_fluent_arrow_sync_24_filled", 0xf191, FluentIconStyle.Filled)),
        [FluentIconSymbol.BranchFork] = (new("ic_fluent_branch_fork_24_regular", 0xe1df, FluentIconStyle.Regular), new("ic_fluent_branch_fork_24_filled", 0xe1f3, FluentIconStyle.Filled)),
        [FluentIconSymbol.ChevronRight] = (new("ic_fluent_chevron_right_16_regular", 0xf2af, FluentIconStyle.Regular), new("ic_fluent_chevron_right_16_filled", 0xf2af, FluentIconStyle.Filled)),
        [FluentIconSymbol.ChevronDown] = (new("ic_fluent_chevron_down_20_regular", 0xf2a3, FluentIconStyle.Regular), new("ic_fluent_chevron_down_20_filled", 0xf2a3, FluentIconStyle.Filled)),
        [FluentIconSymbol.ChevronLeft] = (new("ic_fluent_chevron_left_16_regular", 0xf2a9, FluentIconStyle.Regular), new("ic_fluent_chevron_left_16_filled", 0xf2a9, FluentIconStyle.Filled)),
        [FluentIconSymbol.ArrowLeft] = (new("ic_fluent_arrow_left_20_regular", 0xf15b, FluentIconStyle.Regular), new("ic_fluent_arrow_left_20_filled", 0xf15b, FluentIconStyle.Filled)),
        [FluentIconSymbol.ArrowRight] = (new("ic_fluent_arrow_right_16_regular", 0xe0eb, FluentIconStyle.Regular), new("ic_fluent_arrow_right_16_filled", 0xe0eb, FluentIconStyle.Filled)),
        [FluentIconSymbol.Checkmark] = (new("ic_fluent_checkmark_16_regular", 0xe305, FluentIconStyle.Regular), new("ic_fluent_checkmark_16_filled", 0xe319, FluentIconStyle.Filled)),
        [FluentIconSymbol.CheckmarkCircle] = (new("ic_fluent_checkmark_circle_20_regular", 0xf298, FluentIconStyle.Regular), new("ic_fluent_checkmark_circle_20_filled", 0xf298, FluentIconStyle.Filled)),
        [FluentIconSymbol.Dismiss] = (new("ic_fluent_dismiss_16_regular", 0xf368, FluentIconStyle.Regular), new("ic_fluent_dismiss_16_filled", 0xf368, FluentIconStyle.Filled)),
        [FluentIconSymbol.DismissSmall] = (new("ic_fluent_dismiss_12_regular", 0xf367, FluentIconStyle.Regular), new("ic_fluent_dismiss_12_filled", 0xf367, FluentIconStyle.Filled)),
        [FluentIconSymbol.DismissLarge] = (new("ic_fluent_dismiss_20_regular", 0xf369, FluentIconStyle.Regular), new("ic_fluent_dismiss_20_filled", 0xf369, FluentIconStyle.Filled)),
        [FluentIconSymbol.DismissCircle] = (new("ic_fluent_dismiss_circle_16_regular", 0xf36c, FluentIconStyle.Regular), new("ic_fluent_dismiss_circle_16_filled", 0xf36c, FluentIconStyle.Filled)),
        [FluentIconSymbol.DismissCircleLarge] = (new("ic_fluent_dismiss_circle_20_regular", 0xf36d, FluentIconStyle.Regular), new("ic_fluent_dismiss_circle_20_filled", 0xf36d, FluentIconStyle.Filled)),
        [FluentIconSymbol.ErrorCircle] = (new("ic_fluent_error_circle_16_regular", 0xf3f0, FluentIconStyle.Regular), new("ic_fluent_error_circle_16_filled", 0xf3ef, FluentIconStyle.Filled)),
        [FluentIconSymbol.Warning] = (new("ic_fluent_warning_20_regular", 0xf869, FluentIconStyle.Regular), new("ic_fluent_warning_20_filled", 0xf881, FluentIconStyle.Filled)),
        [FluentIconSymbol.WarningLarge] = (new("ic_fluent_warning_28_regular", 0xee3c, FluentIconStyle.Regular), new("ic_fluent_warning_28_filled", 0xee3c, FluentIconStyle.Filled)),
        [FluentIconSymbol.Info] = (new("ic_fluent_info_20_regular", 0xf4a3, FluentIconStyle.Regular), new("ic_fluent_info_20_filled", 0xf4aa, FluentIconStyle.Filled)),
        [FluentIconSymbol.QuestionCircle] = (new("ic_fluent_question_circle_20_regular", 0xf63d, FluentIconStyle.Regular), new("ic_fluent_question_circle_20_filled", 0xf647, FluentIconStyle.Filled)),
        [FluentIconSymbol.DocumentText] = (new("ic_fluent_document_text_20_regular", 0xe557, FluentIconStyle.Regular), new("ic_fluent_document_text_20_filled", 0xe563, FluentIconStyle.Filled)),
        [FluentIconSymbol.Gavel] = (new("ic_fluent_gavel_20_regular", 0xe696, FluentIconStyle.Regular), new("ic_fluent_gavel_20_filled", 0xe6a3, FluentIconStyle.Filled)),
        [FluentIconSymbol.Key] = (new("ic_fluent_key_20_regular", 0xf4b6, FluentIconStyle.Regular), new("ic_fluent_key_20_filled", 0xf4c0, FluentIconStyle.Filled)),
        [FluentIconSymbol.LockClosed] = (new("ic_fluent_lock_closed_20_regular", 0xe78f, FluentIconStyle.Regular), new("ic_fluent_lock_closed_20_filled", 0xe79d, FluentIconStyle.Filled)),
        [FluentIconSymbol.SignOut] = (new("ic_fluent_sign_out_20_regular", 0xeafa, FluentIconStyle.Regular), new("ic_fluent_sign_out_20_filled", 0xeb03, FluentIconStyle.Filled)),
        [FluentIconSymbol.Delete] = (new("ic_fluent_delete_20_regular", 0xf34c, FluentIconStyle.Regular), new("ic_fluent_delete_20_filled", 0xf34c, FluentIconStyle.Filled)),
        [FluentIconSymbol.Phone] = (new("ic_fluent_phone_24_regular", 0xf5e1, FluentIconStyle.Regular), new("ic_fluent_phone_24_filled", 0xf5eb, FluentIconStyle.Filled)),
        [FluentIconSymbol.Laptop] = (new("ic_fluent_laptop_24_regular", 0xf4c4, FluentIconStyle.Regular), new("ic_fluent_laptop_24_filled", 0xf4ce, FluentIconStyle.Filled)),
        [FluentIconSymbol.Desktop] = (new("ic_fluent_desktop_24_regular", 0xf35a, FluentIconStyle.Regular), new("ic_fluent_desktop_24_filled", 0xf35a, FluentIconStyle.Filled)),
        [FluentIconSymbol.Apps] = (new("ic_fluent_apps_24_regular", 0xf134, FluentIconStyle.Regular), new("ic_fluent_apps_24_filled", 0xf134, FluentIconStyle.Filled)),
        [FluentIconSymbol.Grid] = (new("ic_fluent_grid_24_regular", 0xf463, FluentIconStyle.Regular), new("ic_fluent_grid_24_filled", 0xf467, FluentIconStyle.Filled)),
        [FluentIconSymbol.AppGeneric] = (new("ic_fluent_app_generic_24_regular", 0xf124, FluentIconStyle.Regular), new("ic_fluent_app_generic_24_filled", 0xf124, FluentIconStyle.Filled)),
        [FluentIconSymbol.Globe] = (new("ic_fluent_globe_20_regular", 0xf45a, FluentIconStyle.Regular), new("ic_fluent_globe_20_filled", 0xf45e, FluentIconStyle.Filled)),
        [FluentIconSymbol.AddCircle] = (new("ic_fluent_add_circle_20_regular", 0xf10c, FluentIconStyle.Regular), new("ic_fluent_add_circle_20_filled", 0xf10c, FluentIconStyle.Filled)),
        [FluentIconSymbol.Search] = (new("ic_fluent_search_20_regular", 0xf68f, FluentIconStyle.Regular), new("ic_fluent_search_20_filled", 0xf699, FluentIconStyle.Filled)),
        [FluentIconSymbol.Eye] = (new("ic_fluent_eye_20_regular", 0xe5f2, FluentIconStyle.Regular), new("ic_fluent_eye_20_filled", 0xe5ff, FluentIconStyle.Filled)),
        [FluentIconSymbol.EyeOff] = (new("ic_fluent_eye_off_20_regular", 0xe5f5, FluentIconStyle.Regular), new("ic_fluent_eye_off_20_filled", 0xe602, FluentIconStyle.Filled)),
        [FluentIconSymbol.Open] = (new("ic_fluent_open_16_regular", 0xf581, FluentIconStyle.Regular), new("ic_fluent_open_16_filled", 0xf58b, FluentIconStyle.Filled)),
        [FluentIconSymbol.Copy] = (new("ic_fluent_copy_16_regular", 0xf32a, FluentIconStyle.Regular), new("ic_fluent_copy_16_filled", 0xf32a, FluentIconStyle.Filled)),
        [FluentIconSymbol.FolderOpen] = (new("ic_fluent_folder_open_20_regular", 0xf42e, FluentIconStyle.Regular), new("ic_fluent_folder_open_20_filled", 0xf432, FluentIconStyle.Filled)),
        [FluentIconSymbol.ArrowDownload] = (new("ic_fluent_arrow_download_20_regular", 0xf150, FluentIconStyle.Regular), new("ic_fluent_arrow_download_20_filled", 0xf150, FluentIconStyle.Filled)),
        [FluentIconSymbol.ArrowDownloadLarge] = (new("ic_fluent_arrow_download_24_regular", 0xf151, FluentIconStyle.Regular), new("ic_fluent_arrow_download_24_filled", 0xf151, FluentIconStyle.Filled)),
        [FluentIconSymbol.ArrowClockwise] = (new("ic_fluent_arrow_clockwise_20_regular", 0xf13d, FluentIconStyle.Regular), new("ic_fluent_arrow_clockwise_20_filled", 0xf13d, FluentIconStyle.Filled)),
    };

    /// <summary>
    /// Every glyph this app uses.
    /// </summary>
    public static IReadOnlyList<(FluentIconSymbol Symbol, FluentIconGlyph Regular, FluentIconGlyph Filled)> All { get; } =
        Enum.GetValues<FluentIconSymbol>()
            .Select(symbol => (symbol, Catalog[symbol].Regular, Catalog[symbol].Filled))
            .ToArray();
}
