// Stand-in for Inventor's documents, files and properties API (Inventor cannot run here): open documents, a path register, plain-text saves and property sets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Inventor;

public partial class Application
{
    private Documents _documents;
    private FileManager _fileManager;
    private TransientBRep _transientBRep;

    public _Document ActiveDocument => Documents.ActiveDocument;

    public Documents Documents => _documents ??= new Documents(this);

    public FileManager FileManager => _fileManager ??= new FileManager();

    public TransientBRep TransientBRep => _transientBRep ??= new TransientBRep(this);
}

// The open documents, the active one, and a register of every document that has had a file
// path (full path, case ignored). The register outlives Close, so an assembly can place a part
// that was built, saved and closed earlier, and get the same document back.
public partial class Documents : IEnumerable
{
    internal readonly List<_Document> Items = new List<_Document>();
    internal readonly Dictionary<string, _Document> Register = new Dictionary<string, _Document>(StringComparer.OrdinalIgnoreCase);
    private int _partCount;
    private int _assemblyCount;

    internal Documents(Application application)
    {
        Application = application;
    }

    internal Application Application { get; }

    internal _Document ActiveDocument { get; set; }

    public int Count => Items.Count;

    public _Document this[int Index]
    {
        get
        {
            if (Index < 1 || Index > Items.Count)
                throw new ArgumentException($"There is no open document {Index}; {Items.Count} are open.", nameof(Index));
            return Items[Index - 1];
        }
    }

    // The template only names where Inventor would start from; the stand-in starts every document empty.
    public _Document Add(DocumentTypeEnum DocumentType, string TemplateFileName, bool CreateVisible)
    {
        _Document document = Create(DocumentType);
        document.TemplateFileName = TemplateFileName ?? string.Empty;
        document.Visible = CreateVisible;
        Items.Add(document);
        if (CreateVisible)
            ActiveDocument = document;
        return document;
    }

    // Opens a document by its path: the one already known for that path, or a plain one for a
    // file on disk. A visible open makes it the active document.
    public _Document Open(string FullFileName, bool OpenVisible = true)
    {
        _Document document = Find(FullFileName)
            ?? throw new FileNotFoundException($"The file \"{FullFileName}\" was not found.", FullFileName);
        if (!Items.Contains(document))
            Items.Add(document);
        if (OpenVisible)
        {
            document.Visible = true;
            ActiveDocument = document;
        }
        return document;
    }

    public IEnumerator GetEnumerator() => Items.ToArray().GetEnumerator();

    // The document known for a path (open, or closed with its file still on disk); for an
    // unknown path whose file exists, a plain document (by extension: .iam an assembly, anything else a part) is made and
    // registered for it. Null when there is neither.
    internal _Document Find(string fullFileName)
    {
        string key = Normalise(fullFileName);
        if (key.Length == 0)
            return null;
        if (Register.TryGetValue(key, out _Document known))
        {
            // A closed document whose file has since been deleted is gone.
            if (known.IsOpen || File.Exists(known.FullFileName))
                return known;
            Register.Remove(key);
            return null;
        }
        if (!File.Exists(key))
            return null;

        DocumentTypeEnum type = string.Equals(Path.GetExtension(key), ".iam", StringComparison.OrdinalIgnoreCase)
            ? DocumentTypeEnum.kAssemblyDocumentObject
            : DocumentTypeEnum.kPartDocumentObject;
        _Document document = Create(type);
        document.FullFileName = key;
        Register[key] = document;
        return document;
    }

    internal void Remember(_Document document, string oldPath)
    {
        if (!string.IsNullOrEmpty(oldPath)
            && Register.TryGetValue(oldPath, out _Document previous)
            && ReferenceEquals(previous, document))
        {
            Register.Remove(oldPath);
        }
        Register[document.FullFileName] = document;
    }

    internal void Closed(_Document document)
    {
        Items.Remove(document);
        if (ReferenceEquals(ActiveDocument, document))
            ActiveDocument = null;
    }

    internal static string Normalise(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;
        try
        {
            return Path.GetFullPath(path);
        }
        catch (Exception)
        {
            return path;
        }
    }

    private _Document Create(DocumentTypeEnum type)
    {
        switch (type)
        {
            case DocumentTypeEnum.kPartDocumentObject:
                return new PartDocument(this, "Part" + (++_partCount).ToString(CultureInfo.InvariantCulture));
            case DocumentTypeEnum.kAssemblyDocumentObject:
                return new AssemblyDocument(this, "Assembly" + (++_assemblyCount).ToString(CultureInfo.InvariantCulture));
            default:
                throw new ArgumentException($"The stand-in makes part and assembly documents only, not {type}.", nameof(type));
        }
    }
}

public partial class FileManager
{
    internal FileManager()
    {
    }

    // A template name by document type; Documents.Add accepts any template, so no file is needed.
    public string GetTemplateFile(DocumentTypeEnum DocumentType, SystemOfMeasureEnum SystemOfMeasure, DraftingStandardEnum DraftingStandard)
    {
        switch (DocumentType)
        {
            case DocumentTypeEnum.kPartDocumentObject:
                return "Standard.ipt";
            case DocumentTypeEnum.kAssemblyDocumentObject:
                return "Standard.iam";
            default:
                throw new ArgumentException($"No template for {DocumentType}.", nameof(DocumentType));
        }
    }
}

public partial class Document
{
    internal Document(Documents documents, DocumentTypeEnum documentType, string displayName)
    {
        Documents = documents;
        DocumentType = documentType;
        DisplayName = displayName;
    }

    internal Documents Documents { get; }

    internal string DisplayName { get; set; }

    internal string TemplateFileName { get; set; } = string.Empty;

    internal bool Visible { get; set; }

    public DocumentTypeEnum DocumentType { get; }

    // Empty until the document is saved under a name.
    public string FullFileName { get; internal set; } = string.Empty;

    internal bool IsOpen => Documents.Items.Contains((_Document)this);

    public void Activate()
    {
        if (!IsOpen)
            throw new InvalidOperationException($"\"{DisplayName}\" is not open.");
        Visible = true;
        Documents.ActiveDocument = (_Document)this;
    }

    // Closing keeps the document known by its path, so occurrences that reference it still reach it.
    public void Close(bool SkipSave = false)
    {
        if (!SkipSave && FullFileName.Length > 0)
            WriteFile(FullFileName);
        Documents.Closed((_Document)this);
    }

    public void Save2(bool SaveDependents = true)
    {
        if (FullFileName.Length == 0)
            throw new InvalidOperationException($"\"{DisplayName}\" has never been saved; use SaveAs to give it a file name.");
        Save(SaveDependents, new HashSet<Document>());
    }

    internal void Save(bool saveDependents, HashSet<Document> saved)
    {
        if (!saved.Add(this))
            return;
        if (saveDependents)
        {
            foreach (Document dependent in Dependents())
            {
                if (dependent.FullFileName.Length > 0)
                    dependent.Save(true, saved);
            }
        }
        WriteFile(FullFileName);
    }

    internal void SaveAsFile(string fileName, bool saveCopyAs)
    {
        string path = Documents.Normalise(fileName);
        if (path.Length == 0)
            throw new ArgumentException("A file name is needed to save the document.", nameof(fileName));
        if (saveCopyAs)
        {
            WriteFile(path);
            return;
        }

        string oldPath = FullFileName;
        string oldName = DisplayName;
        FullFileName = path;
        DisplayName = Path.GetFileName(path);
        try
        {
            WriteFile(path);
        }
        catch
        {
            FullFileName = oldPath;
            DisplayName = oldName;
            throw;
        }
        Documents.Remember((_Document)this, oldPath);
    }

    // The documents this one references (an assembly's placed documents).
    internal virtual IEnumerable<Document> Dependents() => Array.Empty<Document>();

    // A plain-text record of the document; nothing reads it back yet beyond its existence.
    internal virtual void Describe(StringBuilder text)
    {
    }

    private void WriteFile(string path)
    {
        var text = new StringBuilder();
        Describe(text);
        string folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder))
            Directory.CreateDirectory(folder);
        File.WriteAllText(path, text.ToString());
    }
}

public partial class _Document : Document
{
    private PropertySets _propertySets;

    internal _Document(Documents documents, DocumentTypeEnum documentType, string displayName)
        : base(documents, documentType, displayName)
    {
    }

    public PropertySets PropertySets => _propertySets ??= new PropertySets();

    internal void DescribeProperties(StringBuilder text)
    {
        foreach (PropertySet set in PropertySets.Items)
        {
            foreach (Property property in set.Items)
            {
                text.Append("Property|").Append(set.Name).Append('|').Append(property.Name).Append('|')
                    .Append(Convert.ToString(property.Value, CultureInfo.InvariantCulture)).Append('\n');
            }
        }
    }
}

public partial class PartDocument : _Document
{
    private PartComponentDefinition _componentDefinition;
    private MaterialAssets _materialAssets;

    internal PartDocument(Documents documents, string displayName)
        : base(documents, DocumentTypeEnum.kPartDocumentObject, displayName)
    {
    }

    public PartComponentDefinition ComponentDefinition => _componentDefinition ??= new PartComponentDefinition(this);

    public Asset ActiveMaterial { get; set; }

    public MaterialAssets MaterialAssets => _materialAssets ??= new MaterialAssets();

    public void SaveAs(string FileName, bool SaveCopyAs) => SaveAsFile(FileName, SaveCopyAs);

    // The recompute hook: features are recorded as they are added, so there is nothing to redo yet.
    public void Update2(bool AcceptErrorsAndContinue = false)
    {
    }

    internal override void Describe(StringBuilder text)
    {
        text.Append("Inventor stand-in part\n");
        text.Append("Document|").Append(DisplayName).Append('\n');
        if (ActiveMaterial != null)
            text.Append("Material|").Append(ActiveMaterial.DisplayName).Append('\n');
        DescribeProperties(text);
        ComponentDefinition.Describe(text);
    }
}

public partial class AssemblyDocument : _Document
{
    private AssemblyComponentDefinition _componentDefinition;
    private BrowserPanes _browserPanes;
    private ClientGraphicsCollection _clientGraphics;
    private GraphicsDataSetsCollection _graphicsDataSets;
    private RenderStyles _renderStyles;

    internal AssemblyDocument(Documents documents, string displayName)
        : base(documents, DocumentTypeEnum.kAssemblyDocumentObject, displayName)
    {
    }

    // Every highlight set made for this document, for whoever draws them.
    internal readonly List<HighlightSet> HighlightSets = new List<HighlightSet>();

    public AssemblyComponentDefinition ComponentDefinition => _componentDefinition ??= new AssemblyComponentDefinition(this);

    public BrowserPanes BrowserPanes => _browserPanes ??= new BrowserPanes(this);

    public ClientGraphicsCollection NonTransactingClientGraphicsCollection => _clientGraphics ??= new ClientGraphicsCollection();

    public GraphicsDataSetsCollection NonTransactingGraphicsDataSetsCollection => _graphicsDataSets ??= new GraphicsDataSetsCollection();

    public RenderStyles RenderStyles => _renderStyles ??= new RenderStyles();

    public HighlightSet CreateHighlightSet()
    {
        var set = new HighlightSet(HighlightSets);
        HighlightSets.Add(set);
        return set;
    }

    public void SaveAs(string FileName, bool SaveCopyAs) => SaveAsFile(FileName, SaveCopyAs);

    // The recompute hook: occurrences are placed as they are added, so there is nothing to redo yet.
    public void Update2(bool AcceptErrorsAndContinue = false)
    {
    }

    internal override IEnumerable<Document> Dependents()
    {
        foreach (ComponentOccurrence occurrence in ComponentDefinition.Occurrences.Items)
            yield return occurrence.ReferencedDocument;
    }

    internal override void Describe(StringBuilder text)
    {
        text.Append("Inventor stand-in assembly\n");
        text.Append("Document|").Append(DisplayName).Append('\n');
        DescribeProperties(text);
        ComponentDefinition.Describe(text);
    }
}

public partial class DocumentDescriptor
{
    internal DocumentDescriptor(_Document document, string fullDocumentName)
    {
        Document = document;
        PlacedName = fullDocumentName;
    }

    internal _Document Document { get; }

    internal string PlacedName { get; }

    // The referenced document's path now (it follows a later SaveAs), or the path it was placed by.
    public string FullDocumentName => Document.FullFileName.Length > 0 ? Document.FullFileName : PlacedName;

    public object ReferencedDocument => Document;
}

// The four standard sets; "Design Tracking Properties" starts with the names src/ writes.
public partial class PropertySets
{
    internal readonly List<PropertySet> Items = new List<PropertySet>();

    internal PropertySets()
    {
        Items.Add(new PropertySet("Inventor Summary Information"));
        Items.Add(new PropertySet("Inventor Document Summary Information"));
        Items.Add(new PropertySet("Design Tracking Properties", "Part Number", "Description", "Material"));
        Items.Add(new PropertySet("Inventor User Defined Properties"));
    }

    public int Count => Items.Count;

    public PropertySet this[string Name] =>
        Items.Find(s => string.Equals(s.Name, Name, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException($"No property set named \"{Name}\".", nameof(Name));
}

public partial class PropertySet
{
    internal readonly List<Property> Items = new List<Property>();

    internal PropertySet(string name, params string[] builtInNames)
    {
        Name = name;
        foreach (string property in builtInNames)
            Items.Add(new Property(property, string.Empty));
    }

    public string Name { get; }

    public int Count => Items.Count;

    // A name that is not in the set throws, as in the host; Add makes a new one.
    public Property this[string Name] =>
        Find(Name) ?? throw new ArgumentException($"No property named \"{Name}\" in \"{this.Name}\".", nameof(Name));

    public Property Add(object PropValue, string Name)
    {
        if (string.IsNullOrEmpty(Name))
            throw new ArgumentException("A property needs a name.", nameof(Name));
        if (Find(Name) != null)
            throw new ArgumentException($"A property named \"{Name}\" already exists in \"{this.Name}\".", nameof(Name));
        var property = new Property(Name, PropValue);
        Items.Add(property);
        return property;
    }

    internal Property Find(string name) =>
        Items.Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
}

public partial class Property
{
    internal Property(string name, object value)
    {
        Name = name;
        Value = value;
    }

    public string Name { get; }

    public object Value { get; set; }
}
