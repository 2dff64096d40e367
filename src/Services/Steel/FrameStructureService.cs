/*
 * Turns source lines into grounded beam occurrences and rebuilds or removes members that already
 * exist, all inside the active assembly. Every new member becomes its own part file in a Members
 * folder beside the saved assembly. The attribute set written on each occurrence holds the source
 * line and settings, and TryReadMember reads them back. ChangeMembers uses that record to rebuild
 * a member under new options. Each bulk operation suspends screen updates for its loop and updates
 * the assembly once afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GalnoNia.Core;
using GalnoNia.Models.Steel;
using Inventor;
using File = System.IO.File;
using Path = System.IO.Path;

namespace GalnoNia.Services.Steel;

/// <summary>
/// Creates, changes and deletes beam members. Each member keeps its source line and settings in the
/// "GalnoNia" attribute set on its occurrence.
/// </summary>
public sealed class FrameStructureService
{
    public const string AttributeSetName = "GalnoNia";
    private readonly BeamBuilderService _beamBuilder;

    // The builder reads the catalogue the caller's dialog offers, so a custom library chosen there builds at once.
    public FrameStructureService(ProfileLibraryService profileLibrary) => _beamBuilder = new(profileLibrary);

    public int CreateBeamsOnLines(IReadOnlyList<BeamLine> lines, BeamPlacementOptions options)
    {
        // Options are checked before the line list, and an empty list is refused with a message
        // meant for the user.
        if (options == null) throw new ArgumentNullException(nameof(options));
        if (lines == null || lines.Count == 0)
            throw new InvalidOperationException("Select one or more sketch lines (2D or 3D) before creating beams.");

        AssemblyDocument assemblyDocument = GetActiveAssemblyDocument();
        string membersFolder = GetMembersFolder(assemblyDocument);
        int created = 0;

        using (SuspendScreenUpdates())
        {
            // Lines are passed through BeamOrientationResolver before building, and only members
            // that CreateMember reports as placed are counted.
            foreach (BeamLine line in BeamOrientationResolver.Resolve(lines))
            {
                if (CreateMember(assemblyDocument, membersFolder, line, options))
                    created++;
            }
        }

        // Runs after the update-suspend scope has closed, so one update covers every placement.
        assemblyDocument.Update2(true);
        return created;
    }

    public int ChangeMembers(IReadOnlyList<ComponentOccurrence> occurrences, BeamPlacementOptions options)
    {
        if (options == null) throw new ArgumentNullException(nameof(options));
        if (occurrences == null || occurrences.Count == 0)
            throw new InvalidOperationException("Select one or more beams to change.");

        AssemblyDocument assemblyDocument = GetActiveAssemblyDocument();
        string membersFolder = GetMembersFolder(assemblyDocument);
        int changed = 0;

        using (SuspendScreenUpdates())
        {
            foreach (ComponentOccurrence occurrence in occurrences)
            {
                // Occurrences that lack the attribute set, or whose record has no family or
                // designation, are skipped without counting.
                if (!TryReadMember(occurrence, out BeamMemberInfo? original) || original == null)
                    continue;
                // Only the stored source line is reused: the new options replace the old ones in
                // full. The old occurrence and its file are removed only after the rebuild
                // succeeds, so a too-short result keeps the original in place.
                if (CreateMember(assemblyDocument, membersFolder, original.SourceLine, options))
                {
                    RemoveOccurrence(occurrence, deleteFile: true);
                    changed++;
                }
            }
        }

        assemblyDocument.Update2(true);
        return changed;
    }

    public int DeleteMembers(IReadOnlyList<ComponentOccurrence> occurrences, bool deleteFiles)
    {
        if (occurrences == null || occurrences.Count == 0)
            throw new InvalidOperationException("Select one or more beams to delete.");

        AssemblyDocument assemblyDocument = GetActiveAssemblyDocument();
        int deleted = 0;

        using (SuspendScreenUpdates())
        {
            foreach (ComponentOccurrence occurrence in occurrences)
            {
                // Occurrences without the attribute set are left alone, so a mixed selection
                // deletes only beam members.
                if (!IsMember(occurrence))
                    continue;
                RemoveOccurrence(occurrence, deleteFiles);
                deleted++;
            }
        }

        assemblyDocument.Update2(true);
        return deleted;
    }

    private static IDisposable SuspendScreenUpdates()
    {
        return ScreenUpdateScope.Suspend();
    }

    public static bool IsMember(ComponentOccurrence? occurrence)
    {
        // Membership is simply the presence of the attribute set; create is false, so this check
        // never adds a set.
        return OccurrenceAttributes.TryGetSet(OccurrenceScope.Native(occurrence), AttributeSetName, false) != null;
    }

    public static bool TryReadMember(ComponentOccurrence? occurrence, out BeamMemberInfo? member)
    {
        member = null;
        AttributeSet? attributes = OccurrenceAttributes.TryGetSet(OccurrenceScope.Native(occurrence), AttributeSetName, false);
        if (attributes == null)
            return false;

        string familyId = OccurrenceAttributes.GetString(attributes, "Family");
        string designation = OccurrenceAttributes.GetString(attributes, "Designation");
        // Without a family and designation the member cannot be rebuilt, so the record is treated
        // as absent.
        if (string.IsNullOrEmpty(familyId) || string.IsNullOrEmpty(designation))
            return false;

        BeamLine source = new()
        {
            StartX = OccurrenceAttributes.GetDouble(attributes, "StartX"),
            StartY = OccurrenceAttributes.GetDouble(attributes, "StartY"),
            StartZ = OccurrenceAttributes.GetDouble(attributes, "StartZ"),
            EndX = OccurrenceAttributes.GetDouble(attributes, "EndX"),
            EndY = OccurrenceAttributes.GetDouble(attributes, "EndY"),
            EndZ = OccurrenceAttributes.GetDouble(attributes, "EndZ"),
            HasPlaneNormal = OccurrenceAttributes.GetString(attributes, "HasPlaneNormal") == "1",
            NormalX = OccurrenceAttributes.GetDouble(attributes, "NormalX"),
            NormalY = OccurrenceAttributes.GetDouble(attributes, "NormalY"),
            NormalZ = OccurrenceAttributes.GetDouble(attributes, "NormalZ"),
        };
        // Start and end offsets are not part of the stored record, so the options returned here
        // carry only family, designation, rotation, width and height offsets, flip and material.
        BeamPlacementOptions options = new()
        {
            FamilyId = familyId,
            Designation = designation,
            RotationDeg = OccurrenceAttributes.GetDouble(attributes, "RotationDeg"),
            OffsetWidthMm = OccurrenceAttributes.GetDouble(attributes, "OffsetWidth"),
            OffsetHeightMm = OccurrenceAttributes.GetDouble(attributes, "OffsetHeight"),
            Flipped = OccurrenceAttributes.GetString(attributes, "Flipped") == "1",
            MaterialName = OccurrenceAttributes.GetString(attributes, "Material"),
        };
        member = new BeamMemberInfo
        {
            SourceLine = source,
            Options = options,
            Standard = OccurrenceAttributes.GetString(attributes, "Standard"),
        };
        return true;
    }

    private bool CreateMember(AssemblyDocument assemblyDocument, string membersFolder, BeamLine sourceLine, BeamPlacementOptions options)
    {
        SteelProfileFamily family = _beamBuilder.GetFamily(options.FamilyId);
        SteelProfileSize size = _beamBuilder.GetSize(options.FamilyId, options.Designation);
        BeamLine placementLine = BeamPlacementMath.ApplyPlacementOffsets(sourceLine, options);
        // Offsets are applied to the source line first; a result of 0.1 mm or less places nothing
        // and returns false.
        if (placementLine.LengthMm <= 0.1)
            return false;

        string baseName = PartFileNaming.Reserve(membersFolder, size.Designation, ".ipt");
        PartDocument partDocument = _beamBuilder.CreateBeamPart(family, size, placementLine.LengthMm, options.MaterialName, baseName, membersFolder);
        try
        {
            Matrix transform = BeamPlacementMath.BuildBeamTransform(placementLine, options);
            // The path is rebuilt from the same folder and base name passed to CreateBeamPart, so
            // the occurrence loads the part file the builder has just made.
            string partPath = Path.Combine(membersFolder, baseName + ".ipt");
            ComponentOccurrence occurrence = assemblyDocument.ComponentDefinition.Occurrences.Add(partPath, transform);
            // Grounding fixes the member at the placement transform.
            occurrence.Grounded = true;
            ApplyOccurrenceAttributes(occurrence, family, sourceLine, placementLine, options);
            return true;
        }
        finally
        {
            // In finally, so the builder's part document is closed even when adding the occurrence
            // or writing attributes throws.
            TryCloseDocument(partDocument);
        }
    }

    private static void RemoveOccurrence(ComponentOccurrence occurrence, bool deleteFile)
    {
        // The file path is read before Delete, while the occurrence still exists.
        string? filePath = deleteFile ? TryGetReferencedFile(occurrence) : null;
        try
        {
            occurrence.Delete();
        }
        catch
        {
            // If the delete fails, the part file is left on disk.
            return;
        }

        if (string.IsNullOrEmpty(filePath))
            return;
        try
        {
            File.Delete(filePath);
        }
        catch
        {
            // the part file may still be referenced elsewhere or locked
        }
    }

    private static string? TryGetReferencedFile(ComponentOccurrence occurrence)
    {
        try
        {
            return occurrence.ReferencedDocumentDescriptor?.FullDocumentName;
        }
        catch
        {
            return null;
        }
    }

    private static AssemblyDocument GetActiveAssemblyDocument()
    {
        // Every public operation starts here, so with no assembly active nothing is touched.
        if (AddInContext.App.ActiveDocument is not AssemblyDocument assemblyDocument)
            throw new InvalidOperationException("Open an assembly (.iam) to work with beams.");
        return assemblyDocument;
    }

    private static string GetMembersFolder(AssemblyDocument assemblyDocument)
    {
        string? assemblyPath = assemblyDocument.FullFileName;
        // An unsaved assembly has no path to derive the folder from. For a saved Frame.iam in
        // folder Jobs, members go to Jobs\Members.
        if (string.IsNullOrWhiteSpace(assemblyPath))
            throw new InvalidOperationException("Save the assembly before creating members.");
        string folder = Path.GetDirectoryName(assemblyPath) ?? string.Empty;
        return Path.Combine(folder, "Members");
    }

    private static void ApplyOccurrenceAttributes(
        ComponentOccurrence occurrence,
        SteelProfileFamily family,
        BeamLine sourceLine,
        BeamLine effectiveLine,
        BeamPlacementOptions options)
    {
        // create is true, so a new occurrence gets its set; if none comes back, the member carries
        // no record and IsMember will not recognise it.
        AttributeSet? attributes = OccurrenceAttributes.TryGetSet(occurrence, AttributeSetName, create: true);
        if (attributes == null)
            return;

        OccurrenceAttributes.Set(attributes, "Family", options.FamilyId);
        OccurrenceAttributes.Set(attributes, "Designation", options.Designation);
        OccurrenceAttributes.Set(attributes, "Standard", family.Standard);
        OccurrenceAttributes.Set(attributes, "Material", options.MaterialName ?? string.Empty);
        // The length stored is the placed one with offsets applied, while the coordinates below
        // are the original source line, which TryReadMember returns for a rebuild.
        OccurrenceAttributes.Set(attributes, "LengthMm", effectiveLine.LengthMm);
        OccurrenceAttributes.Set(attributes, "RotationDeg", options.RotationDeg);
        OccurrenceAttributes.Set(attributes, "OffsetWidth", options.OffsetWidthMm);
        OccurrenceAttributes.Set(attributes, "OffsetHeight", options.OffsetHeightMm);
        OccurrenceAttributes.Set(attributes, "Flipped", options.Flipped ? "1" : "0");
        // Flags are stored as "1" or "0" text, the same form TryReadMember compares against.
        OccurrenceAttributes.Set(attributes, "StartX", sourceLine.StartX);
        OccurrenceAttributes.Set(attributes, "StartY", sourceLine.StartY);
        OccurrenceAttributes.Set(attributes, "StartZ", sourceLine.StartZ);
        OccurrenceAttributes.Set(attributes, "EndX", sourceLine.EndX);
        OccurrenceAttributes.Set(attributes, "EndY", sourceLine.EndY);
        OccurrenceAttributes.Set(attributes, "EndZ", sourceLine.EndZ);
        OccurrenceAttributes.Set(attributes, "HasPlaneNormal", sourceLine.HasPlaneNormal ? "1" : "0");
        OccurrenceAttributes.Set(attributes, "NormalX", sourceLine.NormalX);
        OccurrenceAttributes.Set(attributes, "NormalY", sourceLine.NormalY);
        OccurrenceAttributes.Set(attributes, "NormalZ", sourceLine.NormalZ);
    }

    public static double GetMemberLengthMm(ComponentOccurrence? occurrence)
    {
        AttributeSet? attributes = OccurrenceAttributes.TryGetSet(OccurrenceScope.Native(occurrence), AttributeSetName, false);
        // Gives the stored placed length, not a value measured from the geometry.
        return OccurrenceAttributes.GetDouble(attributes, "LengthMm");
    }

    public static void SetMemberLengthMm(ComponentOccurrence? occurrence, double lengthMm)
    {
        // Unlike the read above, this creates the set if it is missing before writing the length.
        AttributeSet? attributes = OccurrenceAttributes.TryGetSet(OccurrenceScope.Native(occurrence), AttributeSetName, create: true);
        OccurrenceAttributes.Set(attributes, "LengthMm", lengthMm);
    }

    private static void TryCloseDocument(PartDocument partDocument)
    {
        try
        {
            partDocument.Close(true);
        }
        catch
        {
            // close failures are harmless
        }
    }
}
