/*
 * Declares three group kinds and a row interface with settable selection.
 */
namespace GalviVik.Services;

public enum FbsGroupKind { ToOrder, WithKiz, OwnKiz }

public interface IGridCheckRow
{
    bool Selected { get; set; }
}
