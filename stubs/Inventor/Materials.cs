// Stand-in for Inventor's materials & appearances API (Inventor cannot run here): one material library held in memory.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Inventor;

public partial class Application
{
    private AssetLibraries _assetLibraries;

    public AssetLibraries AssetLibraries => _assetLibraries ??= new AssetLibraries();

    // The first library that holds materials.
    public AssetLibrary ActiveMaterialLibrary => AssetLibraries.Items.Find(library => library.MaterialAssets.Count > 0);
}

// The application's libraries: a material library and an (empty) appearance library.
public partial class AssetLibraries : IEnumerable
{
    /// <summary>
    /// The two libraries and their thirteen materials are fixed here, whereas Inventor lists the
    /// material and appearance libraries that are installed and loaded.
    /// </summary>
    internal AssetLibraries()
    {
        var materials = new AssetLibrary("Inventor Material Library");
        foreach (var name in new[]
                 {
                     "Steel", "Steel, Mild", "Steel, Galvanized", "Steel, Cast", "Steel, High Strength Low Alloy",
                     "Stainless Steel", "Stainless Steel, Austenitic", "Aluminum 6061", "Cast Iron", "Copper",
                     "Brass, Soft Yellow", "Rubber", "Generic"
                 })
        {
            materials.MaterialAssets.Add(new MaterialAsset(name));
        }

        Items.Add(materials);
        Items.Add(new AssetLibrary("Inventor Appearance Library"));
    }

    internal List<AssetLibrary> Items { get; } = new List<AssetLibrary>();

    internal int Count => Items.Count;

    public IEnumerator GetEnumerator() => Items.GetEnumerator();
}

public partial class AssetLibrary
{
    internal AssetLibrary(string displayName)
    {
        DisplayName = displayName;
    }

    internal string DisplayName { get; }

    public MaterialAssets MaterialAssets { get; } = new MaterialAssets();
}

public partial class MaterialAssets : IEnumerable
{
    internal MaterialAssets()
    {
    }

    internal List<MaterialAsset> Items { get; } = new List<MaterialAsset>();

    public int Count => Items.Count;

    internal void Add(MaterialAsset asset) => Items.Add(asset ?? throw new ArgumentNullException(nameof(asset)));

    internal MaterialAsset Find(string displayName) =>
        Items.Find(asset => string.Equals(asset.DisplayName, displayName, StringComparison.OrdinalIgnoreCase));

    public IEnumerator GetEnumerator() => Items.GetEnumerator();
}

public partial class Asset
{
    internal Asset(string displayName, string name = null)
    {
        DisplayName = displayName;
        Name = name ?? displayName;
    }

    public string DisplayName { get; }

    internal string Name { get; }

    // Copies the asset into the part document's materials. With ReplaceExisting an asset of the same
    // name there is replaced; without it that existing asset is returned.
    public Asset CopyTo(PartDocument Target, bool ReplaceExisting)
    {
        // Only a part document can be the target in this stub; Inventor's CopyTo also takes an
        // asset library or another kind of document.
        if (Target == null) throw new ArgumentNullException(nameof(Target));
        MaterialAssets local = Target.MaterialAssets;
        MaterialAsset existing = local.Find(DisplayName);
        if (existing != null && !ReplaceExisting)
        {
            return existing;
        }

        var copy = Clone();
        if (existing != null)
        {
            local.Items[local.Items.IndexOf(existing)] = copy;
        }
        else
        {
            local.Add(copy);
        }

        return copy;
    }

    internal virtual MaterialAsset Clone() => new MaterialAsset(DisplayName, Name);
}

public partial class MaterialAsset : Asset
{
    internal MaterialAsset(string displayName, string name = null) : base(displayName, name)
    {
    }
}
