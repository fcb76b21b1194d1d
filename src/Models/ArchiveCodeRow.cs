namespace GalviVik.Models;

/// <summary>
/// One issued code in the archive; Selected is the row's selection state.
/// </summary>
public sealed class ArchiveCodeRow
{
    public bool Selected { get; set; }
    public string Code { get; set; } = "";
}
