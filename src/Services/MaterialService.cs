/*
 * Lists the material names in Inventor's material library and assigns a named material to a part
 * document. The library comes from the running Inventor application: the active material library
 * if there is one, otherwise the first asset library that holds materials. AssignMaterial first
 * checks that the name exists in that library. It then prefers a matching material already stored
 * in the part over a fresh copy from the library, makes it the part's active material, writes the
 * same name into the Design Tracking "Material" property and updates the document. Both name
 * lookups ignore case.
 */
namespace GalnoNia.Services
{
    using System;
    using System.Collections.Generic;
    using Inventor;
    using GalnoNia.Core;

    /// <summary>
    /// Reads the material names that are actually available from Inventor's
    /// active material library and assigns an exact library material
    /// to a part document.
    /// </summary>
    public class MaterialService
    {
        /// <summary>
        /// Returns the material display names available in the material library.
        /// </summary>
        public List<string> GetAvailableMaterialNames()
        {
            // GetMaterialLibrary throws when no library with materials exists, so listing throws
            // rather than returning an empty list.
            AssetLibrary library = GetMaterialLibrary();
            var names = new List<string>();

            foreach (MaterialAsset material in library.MaterialAssets)
            {
                // Blank display names are skipped; duplicate names are kept as they are.
                if (!string.IsNullOrWhiteSpace(material.DisplayName))
                {
                    names.Add(material.DisplayName);
                }
            }

            // The sort is culture-aware and ignores case, so "aluminum" and "Aluminum" sort
            // together, before "Brass".
            names.Sort(StringComparer.CurrentCultureIgnoreCase);
            return names;
        }

        /// <summary>
        /// Assigns the exact library material to the part document.
        /// Existing document copies of the material are preferred; otherwise the
        /// library material is copied into the document first.
        /// </summary>
        public string AssignMaterial(PartDocument partDocument, string materialDisplayName)
        {
            if (partDocument == null)
            {
                throw new ArgumentNullException(nameof(partDocument));
            }
            if (string.IsNullOrWhiteSpace(materialDisplayName))
            {
                // A blank name means there is nothing to assign: the part is left unchanged and no
                // exception is raised.
                return string.Empty;
            }

            AssetLibrary library = GetMaterialLibrary();
            // The library check runs even when the part already holds a copy, so a name missing
            // from the library fails here.
            MaterialAsset source = FindMaterialInLibrary(library, materialDisplayName)
                ?? throw new InvalidOperationException($"Material \"{materialDisplayName}\" was not found in the active library.");

            // Looking in the part first means assigning the same material again reuses the
            // existing document copy instead of copying the library material once more.
            MaterialAsset local = FindLocalMaterial(partDocument, materialDisplayName)
                ?? (MaterialAsset)source.CopyTo(partDocument, true);

            partDocument.ActiveMaterial = (Asset)local;
            SyncDesignTrackingMaterial(partDocument, local.DisplayName);
            partDocument.Update2(true);
            // The stored name is returned, and it can differ in case from the request: asking for
            // "steel" returns "Steel" if that is how the material is named.
            return local.DisplayName;
        }

        private static AssetLibrary GetMaterialLibrary()
        {
            Application app = AddInContext.App;
            AssetLibrary library = app.ActiveMaterialLibrary;
            if (library != null)
            {
                return library;
            }

            // Each candidate is probed inside its own try, so a library that throws on access is
            // skipped and the next one is tried.
            foreach (AssetLibrary candidate in app.AssetLibraries)
            {
                try
                {
                    if (candidate.MaterialAssets != null && candidate.MaterialAssets.Count > 0)
                    {
                        return candidate;
                    }
                }
                catch
                {
                }
            }

            throw new InvalidOperationException("No material library was found in Inventor.");
        }

        /// <summary>
        /// The first case-insensitive match wins.
        /// </summary>
        private static MaterialAsset FindMaterialInLibrary(AssetLibrary library, string materialDisplayName)
        {
            foreach (MaterialAsset material in library.MaterialAssets)
            {
                if (string.Equals(material.DisplayName, materialDisplayName, StringComparison.OrdinalIgnoreCase))
                {
                    return material;
                }
            }

            return null;
        }

        private static MaterialAsset FindLocalMaterial(PartDocument partDocument, string materialDisplayName)
        {
            foreach (MaterialAsset material in partDocument.MaterialAssets)
            {
                if (string.Equals(material.DisplayName, materialDisplayName, StringComparison.OrdinalIgnoreCase))
                {
                    return material;
                }
            }

            return null;
        }

        private static void SyncDesignTrackingMaterial(PartDocument partDocument, string materialDisplayName)
        {
            try
            {
                PropertySet set = partDocument.PropertySets["Design Tracking Properties"];
                Property material = set["Material"];
                material.Value = materialDisplayName;
            }
            catch
            {
                // The active material is authoritative; the property is only kept in step.
            }
        }
    }
}
