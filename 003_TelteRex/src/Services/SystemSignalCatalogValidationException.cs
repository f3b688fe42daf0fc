/*
 * Signals catalog validation failures by joining the diagnostic messages into the exception
 * message, one per line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace TelteRex.Services
{
    public sealed class SystemSignalCatalogValidationException : InvalidOperationException
    {
        public SystemSignalCatalogValidationException(IEnumerable<string> diagnostics)
            : base(string.Join(Environment.NewLine, diagnostics))
        {
            // ToArray takes a copy, so later changes to the caller's collection do not alter
            // Diagnostics.
            Diagnostics = Array.AsReadOnly(diagnostics.ToArray());
        }

        public IReadOnlyList<string> Diagnostics { get; }
    }
}
