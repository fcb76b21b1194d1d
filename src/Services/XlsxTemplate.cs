using System.Collections.Generic;
using System.IO.Compression;
using System.Security;

namespace GalviVik.Services;

/// <summary>Пользовательский .xlsx-шаблон: заголовки столбцов.</summary>
public sealed class XlsxTemplate
{
    /// <summary>
    /// Headers are kept as the given list reference, in the order passed; the class does not copy
    /// or validate them.
    /// </summary>
    public XlsxTemplate(IReadOnlyList<string> headers) => Headers = headers;
    public IReadOnlyList<string> Headers { get; }
}
