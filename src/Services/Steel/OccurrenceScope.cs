using Inventor;
using GalnoNia.Core;


namespace GalnoNia.Services.Steel
{
    /// <summary>
    /// Reads an occurrence through its native object: a proxy occurrence is
    /// unwrapped before its parent or referenced file is read.
    /// </summary>
    public static class OccurrenceScope
    {
        /// <summary>
        /// The native occurrence behind a possibly-proxied one; the occurrence
        /// itself when it is not a proxy or cannot be unwrapped.
        /// </summary>
        public static ComponentOccurrence Native(ComponentOccurrence occurrence)
        {
            if (occurrence is ComponentOccurrenceProxy proxy)
            {
                // A null native object falls back to the proxy itself.
                try { return proxy.NativeObject ?? occurrence; }
                catch { return occurrence; }
            }

            return occurrence;
        }

        /// <summary>
        /// The definition the native occurrence belongs to, or null.
        /// </summary>
        public static AssemblyComponentDefinition Owner(ComponentOccurrence occurrence)
        {
            // Parent is read from the native occurrence, so a proxy reports its own definition,
            // not the top assembly.
            try { return Native(occurrence)?.Parent; }
            catch { return null; }
        }

        /// <summary>
        /// The occurrence whose subassembly this occurrence belongs to, or null at
        /// the top level.
        /// </summary>
        public static ComponentOccurrence Containing(ComponentOccurrence occurrence)
        {
            // Read from the occurrence as given, not unwrapped, so the containing occurrence
            // matches the path it was picked through.
            try { return occurrence?.ParentOccurrence; }
            catch { return null; }
        }

        /// <summary>The file the native occurrence references, or an empty string.</summary>
        public static string ReferencedFile(ComponentOccurrence occurrence)
        {
            try { return Native(occurrence)?.ReferencedDocumentDescriptor?.FullDocumentName ?? string.Empty; }
            catch { return string.Empty; }
        }
    }
}
