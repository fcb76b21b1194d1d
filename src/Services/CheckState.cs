/*
 * Enumerates check outcomes, each with an explicit integer value from zero to six.
 */
namespace GalviVik.Services
{
    public enum CheckState
    {
        Ready = 0,
        AlreadyMarked = 1,
        NoBarcodeMatch = 2,
        Ambiguous = 3,
        LowConfidence = 4,
        NotInCatalog = 5,
        Unknown = 6,
    }
}
