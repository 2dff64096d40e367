using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Inventor;
using GalnoNia.Core;
using GalnoNia.Models.Steel;

namespace GalnoNia.Services.Steel;

/// <summary>
/// Creates and removes connection parts. Each creation is a transaction:
/// part documents first, then one occurrence per part in the right place.
/// </summary>
public sealed class ConnectionService
{
    /// <summary>
    /// Connection types written into the attribute set of each connection part.
    /// </summary>
    public const string EndplateType = "Endplate";
    public const string ManualBoltingType = "ManualBolting";
    public const string BaseplateType = "Baseplate";
    public const string MiterplateType = "Miterplate";
    public const string RibType = "Rib";
    public const string GussetType = "Gusset";
    public const string AngleType = "Angle";

    /// <summary>
    /// Attribute set the connections are recognised by.
    /// </summary>
    public const string AttributeSetName = "GalnoNiaConnection";

    /// <summary>
    /// Where the part files go, next to the document that uses them.
    /// </summary>
    private const string ConnectionsFolderName = "Connections";

    /// <summary>
    /// Bolts are sized as the hole diameter minus this clearance. For example, a 22 mm hole takes a
    /// 20 mm bolt. Every PlaceBolts call here subtracts it the same way.
    /// </summary>
    private const double HoleClearanceMm = 2.0;

    private readonly ProfileLibraryService _profileLibrary = new ProfileLibraryService();
    private readonly PlateBuilderService _plateBuilder = new PlateBuilderService();
    private readonly WeldmentService _weldmentService = new WeldmentService();
    private readonly BoltService _boltService = new BoltService();
    private readonly HolePropagationService _holePropagation = new HolePropagationService();
    private readonly BeamBuilderService _beamBuilder = new BeamBuilderService();

    /// <summary>
    /// The catalogue the profiles are read from.
    /// </summary>
    public ProfileLibraryService ProfileLibrary => _profileLibrary;

    /// <summary>
    /// The check and the storage behind holes drilled through an end plate.
    /// </summary>
    public BoltService Bolts => _boltService;

    /// <summary>
    /// Places an end plate on a beam and trims the beam back by the same figure. The plate is one
    /// part, so every bolting option applies to it exactly as it does to a single plate.
    /// </summary>
    public int PlaceEndplate(ComponentOccurrence beamOccurrence, Face face, EndplateOptions options)
    {
        if (options == null)
        {
            throw new ArgumentNullException(nameof(options));
        }
        if (!PlacedBeam.TryRead(beamOccurrence, _profileLibrary, out PlacedBeam beam))
        {
            throw new InvalidOperationException("Select a beam created with GalnoNia.");
        }

        var placement = EndplateGeometry.Compute(beam, face, options);
        var assemblyDocument = GetActiveAssemblyDocument();
        var folder = GetConnectionsFolder(assemblyDocument);
        var fileName = PartFileNaming.Reserve(folder, "EP-" + beam.Size.Designation, ".ipt");
        var description = $"End plate {placement.WidthCm * 10d:0.#}x{placement.HeightCm * 10d:0.#}x{options.ThicknessMm:0.#} mm";

        PartDocument partDocument = _plateBuilder.CreatePlatePart(placement, description, options.MaterialName, fileName, folder);
        string referencedFile = System.IO.Path.Combine(folder, fileName + ".ipt");
        var connectionId = Guid.NewGuid().ToString("N");
        var instances = 0;

        WeldmentScope scope = null;
        try
        {
            // This is the amount the beam is shortened, converted from cm to mm. For example,
            // going from 300 cm to 298.5 cm stores 15 mm. RestoreBeam adds this figure back when
            // the connection is removed.
            var trim = (beam.LengthCm - placement.NewBeamLengthCm) * 10d;
            string beamFile = OccurrenceScope.ReferencedFile(beam.Occurrence);

            scope = _weldmentService.EnsureFor(beamOccurrence, assemblyDocument, folder);

            // With a double plate, the second plate goes into the weldment of the member
            // behind the picked face.
            WeldmentScope mate = options.DoublePlate ? TryGetWeldmentFor(face, assemblyDocument, folder) : null;

            var first = true;
            foreach (Matrix transform in placement.Transforms)
            {
                // The first transform always goes into the picked beam's weldment. Later
                // transforms go into the mate's weldment when one was found; otherwise every plate
                // lands in the picked beam's weldment.
                var instance = (first || mate == null ? scope.Definition : mate.Definition)
                               .Occurrences.Add(referencedFile, transform);
                instance.Grounded = true;
                // Double plates share one Id, so they are recognised as one connection.
                WriteConnectionAttributes(instance, connectionId, beamFile, trim, placement.ShortenAtStart, options);
                first = false;
                instances++;
            }
            if (options.PlaceBolts)
            {
                // The bolts are tagged with a zero trim, so the shortening is recorded on the
                // plates only.
                instances += _boltService.PlaceBolts(scope.Definition, placement, options.HoleDiameterMm - HoleClearanceMm, options.FlipBolts, options.BoltSelection,
                    delegate(ComponentOccurrence occurrence) { WriteConnectionAttributes(occurrence, connectionId, beamFile, 0d, placement.ShortenAtStart, options); });
            }

            // The holes are carried through the member behind the picked face.
            if (options.PropagateHoles && placement.HoleCentres.Count > 0)
            {
                _holePropagation.Propagate(face, placement, options.HoleDiameterMm);
            }

            // The beam is shortened at the end the plate sits on.
            if (PlacedBeam.TryRead(scope.Beam, _profileLibrary, out PlacedBeam placedBeam))
            {
                SetBeamLength(placedBeam, placement.NewBeamLengthCm, placement.ShortenAtStart);
            }
        }
        finally
        {
            // The occurrences refer to the part file by path, so the in-memory part document is
            // closed without saving. This happens whether placement finished or threw.
            TryCloseDocument(partDocument);
        }

        // This runs only when placement succeeded, because an exception from the try block skips
        // it.
        assemblyDocument.Update2(true);
        // From here the weldment holds the beam, and dragging that drags all of it.
        CloseWeldmentWindow(scope);
        try { assemblyDocument.Activate(); } catch { }
        ConnectionBrowserFolders.File(assemblyDocument);
        return instances;
    }

    /// <summary>
    /// The weldment the member of the picked face belongs to, or none.
    /// </summary>
    private WeldmentScope TryGetWeldmentFor(
        Face face,
        AssemblyDocument assemblyDocument,
        string folder)
    {
        try
        {
            ComponentOccurrence occurrence = (face as FaceProxy)?.ContainingOccurrence
                                    ?? ((face?.SurfaceBody as SurfaceBodyProxy)?.ContainingOccurrence);
            if (occurrence == null)
            {
                return null;
            }
            ComponentOccurrence member = FrameStructureService.IsMember(occurrence)
                ? occurrence
                : WeldmentService.TryGetMember(occurrence);
            return member == null ? null : _weldmentService.EnsureFor(member, assemblyDocument, folder);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Places a base plate on a column, with anchor bolts through its corners, and an optional
    /// shear stub under it.
    /// </summary>
    public int PlaceBaseplate(ComponentOccurrence beamOccurrence, Face face, BaseplateOptions options)
    {
        if (options?.Plate == null)
        {
            throw new ArgumentNullException(nameof(options));
        }
        if (!PlacedBeam.TryRead(beamOccurrence, _profileLibrary, out PlacedBeam beam))
        {
            throw new InvalidOperationException("Select a column created with GalnoNia.");
        }
        // Checked before the plate is placed and tagged with its trim, so a stub without a profile
        // or length leaves nothing behind.
        if (options.PlaceShearStub && (string.IsNullOrWhiteSpace(options.ShearStubFamilyId) || string.IsNullOrWhiteSpace(options.ShearStubDesignation)
            || options.ShearStubLengthMm <= 0d))
        {
            throw new InvalidOperationException("Pick a profile and a length for the shear stub, or turn it off.");
        }

        EndplateOptions plate = options.Plate;
        var placement = BaseplateGeometry.Compute(beam, face, options);
        var assemblyDocument = GetActiveAssemblyDocument();
        var folder = GetConnectionsFolder(assemblyDocument);
        var fileName = PartFileNaming.Reserve(folder, "BP-" + beam.Size.Designation, ".ipt");
        var description = $"Base plate {placement.WidthCm * 10d:0.#}x{placement.HeightCm * 10d:0.#}x{plate.ThicknessMm:0.#} mm";

        PartDocument partDocument = _plateBuilder.CreatePlatePart(placement, description, plate.MaterialName, fileName, folder);
        string referencedFile = System.IO.Path.Combine(folder, fileName + ".ipt");
        var connectionId = Guid.NewGuid().ToString("N");
        var instances = 0;

        WeldmentScope scope = null;
        try
        {
            var trim = (beam.LengthCm - placement.NewBeamLengthCm) * 10d;
            string beamFile = OccurrenceScope.ReferencedFile(beam.Occurrence);

            scope = _weldmentService.EnsureFor(beamOccurrence, assemblyDocument, folder);

            foreach (Matrix transform in placement.Transforms)
            {
                var instance = scope.Definition.Occurrences.Add(referencedFile, transform);
                instance.Grounded = true;
                // Marked as a base plate so it can be told apart from an end plate.
                WriteConnectionAttributes(instance, connectionId, beamFile, trim, placement.ShortenAtStart, plate);
                // WriteConnectionAttributes always writes EndplateType, so the type is overwritten
                // here. The other attributes keep the values it wrote.
                OccurrenceAttributes.Set(OccurrenceAttributes.TryGetSet(instance, AttributeSetName, true), "Type", BaseplateType);
                instances++;
            }
            if (plate.PlaceBolts)
            {
                // Bolts are placed in the base plate's weldment, with the same zero trim and
                // connection Id as the plate.
                instances += _boltService.PlaceBolts(scope.Definition, placement, plate.HoleDiameterMm - HoleClearanceMm, plate.FlipBolts, plate.BoltSelection,
                    delegate(ComponentOccurrence occurrence) { WriteConnectionAttributes(occurrence, connectionId, beamFile, 0d, placement.ShortenAtStart, plate); });
            }

            if (options.PlaceShearStub)
            {
                // The stub shares the connection Id, so removing the connection removes the stub
                // too.
                instances += PlaceShearStub(scope, placement, options, folder, connectionId, beamFile);
            }

            if (PlacedBeam.TryRead(scope.Beam, _profileLibrary, out PlacedBeam placedBeam))
            {
                SetBeamLength(placedBeam, placement.NewBeamLengthCm, placement.ShortenAtStart);
            }
        }
        finally
        {
            TryCloseDocument(partDocument);
        }

        assemblyDocument.Update2(true);
        CloseWeldmentWindow(scope);
        try { assemblyDocument.Activate(); } catch { }
        ConnectionBrowserFolders.File(assemblyDocument);
        return instances;
    }

    /// <summary>
    /// A short stub, welded to the underside of a base plate - the part the column can bear on when
    /// the bolts stop transferring shear. Written as a new part rather than a catalogued one, since
    /// it is a short piece pulled from stock and never ordered on its own.
    /// </summary>
    private int PlaceShearStub(
        WeldmentScope scope,
        EndplatePlacement placement,
        BaseplateOptions options,
        string folder,
        string connectionId,
        string beamFile)
    {
        // PlaceBaseplate has checked the profile and length before placing anything.
        SteelProfileFamily family = _profileLibrary.GetFamily(options.ShearStubFamilyId);
        SteelProfileSize size = _profileLibrary.GetSize(options.ShearStubFamilyId, options.ShearStubDesignation);

        string fileName = PartFileNaming.Reserve(folder, "SS-" + size.Designation, ".ipt");
        PartDocument stub = _beamBuilder.CreateBeamPart(
            family,
            size,
            options.ShearStubLengthMm,
            options.Plate.MaterialName,
            fileName,
            folder);
        try
        {
            // The stub hangs off the underside of the plate (the second one, if there are two),
            // pointing away from the member.
            (placement.SecondaryTransform ?? placement.PrimaryTransform).GetCoordinateSystem(
                out Point origin, out Vector along, out Vector across, out Vector through);

            TransientGeometry geometry = AddInContext.App.TransientGeometry;
            // The stub's Z axis is the plate's through-axis reversed, so the stub extends away
            // from the member.
            Vector down = geometry.CreateVector(-through.X, -through.Y, -through.Z);

            // The offsets are entered in mm and converted to cm, the API's length unit. For
            // example, 50 mm becomes 5 cm.
            double offsetX = options.ShearStubOffsetXMm / 10d;
            double offsetY = options.ShearStubOffsetYMm / 10d;
            // The stub origin is the plate origin moved within the plate's plane by the two
            // offsets.
            Point at = geometry.CreatePoint(
                origin.X + along.X * offsetX + across.X * offsetY,
                origin.Y + along.Y * offsetX + across.Y * offsetY,
                origin.Z + along.Z * offsetX + across.Z * offsetY);

            var stubAlong = geometry.CreateVector(along.X, along.Y, along.Z);
            // Across is reversed because the Z axis was reversed. Along × (−across) = −through =
            // down, so the frame stays right-handed for SetCoordinateSystem.
            var stubTransverse = geometry.CreateVector(-across.X, -across.Y, -across.Z);
            // Rotations below 1e-6 degrees are treated as zero, and no rotation matrix is built
            // for them.
            if (Math.Abs(options.ShearStubRotationDeg) > 1e-6)
            {
                Matrix rotation = geometry.CreateMatrix();
                // The rotation is about the down axis through the stub origin, converted from
                // degrees to radians. For example, 90° becomes π/2.
                rotation.SetToRotation(options.ShearStubRotationDeg * System.Math.PI / 180d, down, at);
                stubAlong.TransformBy(rotation);
                stubTransverse.TransformBy(rotation);
            }

            Matrix transform = geometry.CreateMatrix();
            transform.SetCoordinateSystem(at, stubAlong, stubTransverse, down);

            string referencedFile = System.IO.Path.Combine(folder, fileName + ".ipt");
            ComponentOccurrence instance = scope.Definition.Occurrences.Add(referencedFile, transform);
            instance.Grounded = true;
            WriteConnectionAttributes(instance, connectionId, beamFile, 0d, placement.ShortenAtStart, options.Plate);
            return 1;
        }
        finally
        {
            // Once the occurrence is added it refers to the stub file on disk, so the in-memory
            // document is closed without saving. This happens on success and on failure.
            TryCloseDocument(stub);
        }
    }

    /// <summary>
    /// Welds one plate on the face of each of two beams that form an angle, and bolts between them
    /// too when asked, with the same number and row and column spacings applied through the whole group.
    /// </summary>
    public int PlaceMiterplate(ComponentOccurrence firstOccurrence, ComponentOccurrence secondOccurrence, MiterplateOptions options)
    {
        if (options?.Plate == null)
        {
            throw new ArgumentNullException(nameof(options));
        }
        if (!PlacedBeam.TryRead(firstOccurrence, _profileLibrary, out PlacedBeam first)
            || !PlacedBeam.TryRead(secondOccurrence, _profileLibrary, out PlacedBeam second))
        {
            throw new InvalidOperationException("Select two beams created with GalnoNia.");
        }

        EndplateOptions plate = options.Plate;
        MiterplateGeometry.Result geometry = MiterplateGeometry.Compute(first, second, options);
        var assemblyDocument = GetActiveAssemblyDocument();
        var folder = GetConnectionsFolder(assemblyDocument);
        var connectionId = Guid.NewGuid().ToString("N");
        var instances = 0;

        WeldmentScope firstScope = null;
        WeldmentScope secondScope = null;
        string secondBeamFile = OccurrenceScope.ReferencedFile(second.Occurrence);
        try
        {
            // The first member must be welded before the second is looked up again; see the note
            // below.
            firstScope = _weldmentService.EnsureFor(firstOccurrence, assemblyDocument, folder);

            // Welding the first member first changes the occurrence from a plain part to the
            // weldment's child, so the second has to be found again by the file it references
            // rather than through the pick.
            ComponentOccurrence secondComponent = FindMemberByFile(assemblyDocument, secondBeamFile)
                ?? throw new InvalidOperationException("The second beam could not be found again after the first was welded.");
            secondScope = _weldmentService.EnsureFor(secondComponent, assemblyDocument, folder);

            // Each plate goes into its own beam's weldment; the bolts go into the first one.
            instances += PlaceOneSide(geometry.First, first, firstScope, folder, connectionId, plate, "MP-");

            // When there is no second placement, only the first plate is created.
            if (geometry.Second != null)
            {
                instances += PlaceOneSide(
                    geometry.Second,
                    second,
                    secondScope,
                    folder,
                    connectionId,
                    plate,
                    "MP-");
            }

            // Bolts are only placed when the first plate has hole centres. They go into the first
            // weldment only.
            if (plate.PlaceBolts && geometry.First.HoleCentres.Count > 0)
            {
                instances += _boltService.PlaceBolts(
                    firstScope.Definition,
                    geometry.First,
                    plate.HoleDiameterMm - HoleClearanceMm,
                    plate.FlipBolts,
                    plate.BoltSelection,
                    delegate(ComponentOccurrence bolt)
                    {
                        // Nuts and bolts follow the group, and a Remove pulls them out once.
                        WriteConnectionAttributes(bolt, connectionId, OccurrenceScope.ReferencedFile(firstScope.Beam), 0d,
                            geometry.First.ShortenAtStart, plate);
                    });
            }

            if (PlacedBeam.TryRead(firstScope.Beam, _profileLibrary, out PlacedBeam firstPlaced))
            {
                SetBeamLength(firstPlaced, geometry.First.NewBeamLengthCm, geometry.First.ShortenAtStart);
            }
            // Without a second placement, the second beam keeps its own length, up to the joint.
            if (geometry.Second != null && PlacedBeam.TryRead(secondScope.Beam, _profileLibrary, out PlacedBeam secondPlaced))
            {
                SetBeamLength(secondPlaced, geometry.Second.NewBeamLengthCm, geometry.Second.ShortenAtStart);
            }
        }
        finally
        {
            // This is in a finally block, so the assembly is updated even when a step throws. The
            // weldment closing below still only runs on success.
            assemblyDocument.Update2(true);
        }

        // Both weldments are saved and closed.
        CloseWeldmentWindow(firstScope);
        CloseWeldmentWindow(secondScope);
        try { assemblyDocument.Activate(); } catch { }
        ConnectionBrowserFolders.File(assemblyDocument);
        return instances;
    }

    /// <summary>
    /// Welds a gusset between two beams of a frame, from a face of one to a face of the other.
    /// </summary>
    public int PlaceGusset(Face sourceFace, Face targetFace, GussetOptions options)
    {
        if (options == null)
        {
            throw new ArgumentNullException(nameof(options));
        }
        if (sourceFace == null || targetFace == null)
        {
            throw new InvalidOperationException("Pick the bolted face and then the welded face.");
        }

        // The plate lives in the target member's weldment, so a target that is not a member stops
        // the command before anything is created.
        ComponentOccurrence target = MemberBehind(targetFace)
            ?? throw new InvalidOperationException("The welded face must belong to a beam created with GalnoNia - that is what the plate gets welded into.");
        // The bolted side may be something other than a GalnoNia beam; it is then left null.
        PlacedBeam.TryRead(MemberBehind(sourceFace), _profileLibrary, out PlacedBeam source);
        if (!PlacedBeam.TryRead(target, _profileLibrary, out PlacedBeam targetBeam))
        {
            throw new InvalidOperationException("The welded beam could not be read.");
        }

        EndplatePlacement placement = GussetGeometry.Compute(sourceFace, targetFace, options, source);
        // An unsaved assembly stops the command here, before the beam is cut or drilled.
        var assemblyDocument = GetActiveAssemblyDocument();
        var folder = GetConnectionsFolder(assemblyDocument);

        // The beam is cut back first: cutting back its start moves the occurrence, and holes
        // drilled before would move with it.
        if (options.CutBeam && source != null && targetFace.Geometry is Plane weldedPlane)
        {
            // The gap is converted from mm to cm. For example, 10 mm becomes 1 cm.
            CutMemberBackFrom(source, weldedPlane, options.BeamGapMm / 10d);
        }

        // Drilled after the bolted beam is cut back, where the plate's holes now lie on it.
        if (options.DrillMember && !options.ExtractHoles && placement.HoleCentres.Count > 0)
        {
            _holePropagation.Propagate(sourceFace, placement, options.HoleDiameterMm);
        }

        var fileName = PartFileNaming.Reserve(folder, "GP-" + targetBeam.Size.Designation, ".ipt");
        var connectionId = Guid.NewGuid().ToString("N");
        string beamFile = OccurrenceScope.ReferencedFile(targetBeam.Occurrence);
        var description = $"Gusset {placement.WidthCm * 10d:0.#}x{placement.HeightCm * 10d:0.#}x{options.ThicknessMm:0.#} mm";

        PartDocument partDocument = _plateBuilder.CreatePlatePart(placement, description, options.MaterialName, fileName, folder);
        var instances = 0;
        WeldmentScope scope = null;
        // Screen updates stay suspended until the method returns, including the weldment close and
        // folder filing.
        using var screenUpdatesSuspended = ScreenUpdateScope.Suspend();
        try
        {
            scope = _weldmentService.EnsureFor(target, assemblyDocument, folder);

            string referencedFile = System.IO.Path.Combine(folder, fileName + ".ipt");
            ComponentOccurrence plate = scope.Definition.Occurrences.Add(referencedFile, placement.PrimaryTransform);
            plate.Grounded = true;

            // Nothing is trimmed on the welded beam, so the trim is stored as zero.
            AttributeSet set = OccurrenceAttributes.TryGetSet(plate, AttributeSetName, true);
            if (set != null)
            {
                OccurrenceAttributes.Set(set, "Id", connectionId);
                OccurrenceAttributes.Set(set, "Type", GussetType);
                OccurrenceAttributes.Set(set, "Beam", beamFile ?? string.Empty);
                // The gusset writes its tags directly rather than through
                // WriteConnectionAttributes. It therefore stores no ShortenAtStart flag or dialog
                // values, and FindConnections reads the missing flag back through GetFlag.
                OccurrenceAttributes.Set(set, "BeamTrimMm", 0d);
            }
            instances++;

            if (options.PlaceBolts && placement.HoleCentres.Count > 0)
            {
                instances += _boltService.PlaceBolts(scope.Definition, placement, options.HoleDiameterMm - HoleClearanceMm, options.FlipBolts, options.BoltSelection,
                    delegate(ComponentOccurrence bolt)
                    {
                        AttributeSet boltSet = OccurrenceAttributes.TryGetSet(bolt, AttributeSetName, true);
                        if (boltSet != null)
                        {
                            OccurrenceAttributes.Set(boltSet, "Id", connectionId);
                            OccurrenceAttributes.Set(boltSet, "Type", GussetType);
                            OccurrenceAttributes.Set(boltSet, "Beam", beamFile ?? string.Empty);
                            OccurrenceAttributes.Set(boltSet, "BeamTrimMm", 0d);
                        }
                    });
            }
        }
        finally
        {
            TryCloseDocument(partDocument);
            // The part document is closed and the assembly updated even when placement fails.
            assemblyDocument.Update2(true);
        }
        CloseWeldmentWindow(scope);
        try { assemblyDocument.Activate(); } catch { }
        ConnectionBrowserFolders.File(assemblyDocument);
        return instances;
    }


    /// <summary>
    /// The member a picked face belongs to, or null when the face is on something else.
    /// </summary>
    private static ComponentOccurrence MemberBehind(Face face)
    {
        try
        {
            ComponentOccurrence occurrence = (face as FaceProxy)?.ContainingOccurrence
                                    ?? ((face?.SurfaceBody as SurfaceBodyProxy)?.ContainingOccurrence);
            if (occurrence == null)
            {
                return null;
            }

            return FrameStructureService.IsMember(occurrence) ? occurrence : WeldmentService.TryGetMember(occurrence);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Places angle cleats at a joint between two picked faces. A cleat welds to one of the two
    /// members and is bolted through to the other; whichever side is left only takes bolts.
    /// </summary>
    public int PlaceAngles(Face firstFace, Face secondFace, AngularConnectionOptions options)
    {
        if (options == null)
        {
            throw new ArgumentNullException(nameof(options));
        }
        if (firstFace == null || secondFace == null)
        {
            throw new InvalidOperationException("Pick a face for each side of the connection.");
        }
        // Each cleat can belong to only one weldment, so two welded sides are refused before any
        // work is done.
        if (options.First.Welded && options.Second.Welded)
        {
            throw new InvalidOperationException("Both sides are set to weld, and a cleat can only belong to one weldment. Bolt one of the two sides.");
        }

        ComponentOccurrence firstOccurrence = MemberBehind(firstFace);
        ComponentOccurrence secondOccurrence = MemberBehind(secondFace);
        // Either side may be something other than a GalnoNia beam; its beam is then null.
        PlacedBeam.TryRead(firstOccurrence, _profileLibrary, out PlacedBeam firstBeam);
        PlacedBeam.TryRead(secondOccurrence, _profileLibrary, out PlacedBeam secondBeam);

        // The cleat profile comes from the library.
        SteelProfileFamily family = _profileLibrary.GetFamily(options.FamilyId);
        SteelProfileSize size = _profileLibrary.GetSize(options.FamilyId, options.Designation);

        var placements = AngularConnectionGeometry.Compute(
            firstFace,
            secondFace,
            options,
            firstBeam,
            secondBeam,
            family,
            size);

        // The weldment goes in the member the cleats weld to, which is whichever side has the
        // flag set - both flags cannot be set, checked above.
        ComponentOccurrence weldedMember = options.First.Welded ? firstOccurrence
            : options.Second.Welded ? secondOccurrence : null;
        // A welded side must resolve to a member; a bolt-only side may not.
        if ((options.First.Welded || options.Second.Welded) && weldedMember == null)
        {
            throw new InvalidOperationException("The welded side has to be a beam created with GalnoNia - that is what the cleat gets welded into.");
        }

        var assemblyDocument = GetActiveAssemblyDocument();
        var folder = GetConnectionsFolder(assemblyDocument);
        var connectionId = Guid.NewGuid().ToString("N");
        // With no welded side, the tags point at the first member's file, or at an empty string
        // when that is unknown too.
        string beamFile = OccurrenceScope.ReferencedFile(weldedMember ?? firstOccurrence) ?? string.Empty;
        var instances = 0;

        WeldmentScope scope = null;
        try
        {
            // When nothing is welded, the cleats and bolts go straight into the top assembly.
            AssemblyComponentDefinition owner = assemblyDocument.ComponentDefinition;
            if (weldedMember != null)
            {
                scope = _weldmentService.EnsureFor(weldedMember, assemblyDocument, folder);
                owner = scope.Definition;
            }

            foreach (AnglePlacement placement in placements)
            {
                instances += PlaceOneCleat(placement, owner, folder, connectionId, beamFile, options);
            }

            // Holes through the members behind the picked faces.
            if (placements[0].FirstSide != null)
            {
                _holePropagation.Propagate(firstFace, placements[0].FirstSide, options.First.HoleDiameterMm);
            }
            foreach (AnglePlacement placement in placements)
            {
                if (placement.SecondSide != null)
                {
                    _holePropagation.Propagate(secondFace, placement.SecondSide, options.Second.HoleDiameterMm);
                }
            }

            // Bolts are placed after the cleats and holes, in the same definition as the cleats.
            instances += PlaceCleatBolts(placements, owner, options, connectionId, beamFile);
        }
        finally
        {
            assemblyDocument.Update2(true);
        }
        CloseWeldmentWindow(scope);
        try { assemblyDocument.Activate(); } catch { }
        ConnectionBrowserFolders.File(assemblyDocument);
        return instances;
    }

    /// <summary>
    /// Creates one drilled cleat part and places it as an occurrence in the given definition.
    /// </summary>
    private int PlaceOneCleat(
        AnglePlacement placement,
        AssemblyComponentDefinition owner,
        string folder,
        string connectionId,
        string beamFile,
        AngularConnectionOptions options)
    {
        string fileName = PartFileNaming.Reserve(folder, "AN-" + placement.Size.Designation, ".ipt");
        PartDocument cleat = _beamBuilder.CreateBeamPart(
            placement.Family,
            placement.Size,
            placement.LengthCm * 10d,
            options.MaterialName,
            fileName,
            folder);
        try
        {
            // Holes for each side the cleat is bolted through.
            if (placement.FirstSide != null)
            {
                _holePropagation.Drill(cleat.ComponentDefinition, placement.FirstDrill, placement.FirstSide.HoleCentres, options.First.HoleDiameterMm);
            }
            if (placement.SecondSide != null)
            {
                _holePropagation.Drill(cleat.ComponentDefinition, placement.SecondDrill, placement.SecondSide.HoleCentres, options.Second.HoleDiameterMm);
            }
            // The cleat is updated and saved after drilling, so the occurrence added from the file
            // includes the holes.
            cleat.Update2(true);
            TrySave(cleat);

            string referencedFile = System.IO.Path.Combine(folder, fileName + ".ipt");
            ComponentOccurrence instance = owner.Occurrences.Add(referencedFile, placement.Transform);
            instance.Grounded = true;
            AttributeSet set = OccurrenceAttributes.TryGetSet(instance, AttributeSetName, true);
            if (set != null)
            {
                OccurrenceAttributes.Set(set, "Id", connectionId);
                OccurrenceAttributes.Set(set, "Type", AngleType);
                OccurrenceAttributes.Set(set, "Beam", beamFile);
                OccurrenceAttributes.Set(set, "BeamTrimMm", 0d);
            }
            return 1;
        }
        finally
        {
            TryCloseDocument(cleat);
        }
    }

    /// <summary>
    /// The bolt groups through the cleats, only when the Bolt checkbox is ticked for that side.
    /// The bolts go in the same definition as the cleats.
    /// </summary>
    private int PlaceCleatBolts(
        IReadOnlyList<AnglePlacement> placements,
        AssemblyComponentDefinition owner,
        AngularConnectionOptions options,
        string connectionId,
        string beamFile)
    {
        // Tag one bolt into the native attribute set; both sides use the same tagging.
        void tagBolt(ComponentOccurrence bolt)
        {
            AttributeSet set = OccurrenceAttributes.TryGetSet(bolt, AttributeSetName, true);
            if (set != null)
            {
                OccurrenceAttributes.Set(set, "Id", connectionId);
                OccurrenceAttributes.Set(set, "Type", AngleType);
                OccurrenceAttributes.Set(set, "Beam", beamFile);
                OccurrenceAttributes.Set(set, "BeamTrimMm", 0d);
            }
        }

        var instances = 0;

        // First cleat's bolts go through the first member.
        if (options.First.PlaceBolts && placements[0].FirstSide != null)
        {
            instances += _boltService.PlaceBolts(owner, placements[0].FirstSide, options.First.HoleDiameterMm - HoleClearanceMm,
                options.First.FlipBolts, options.First.BoltSelection, tagBolt);
        }

        // Each cleat's bolts go through the second member.
        if (options.Second.PlaceBolts)
        {
            foreach (AnglePlacement placement in placements)
            {
                if (placement.SecondSide != null)
                {
                    instances += _boltService.PlaceBolts(owner, placement.SecondSide, options.Second.HoleDiameterMm - HoleClearanceMm,
                        options.Second.FlipBolts, options.Second.BoltSelection, tagBolt);
                }
            }
        }
        return instances;
    }

    /// <summary>
    /// Welds ribs on a beam, positioned from a reference edge. Every rib is an occurrence inside
    /// the beam's weldment, so a move of the beam moves them with it.
    /// </summary>
    public int PlaceRibs(ComponentOccurrence beamOccurrence, Edge reference, RibOptions options)
    {
        if (options == null)
        {
            throw new ArgumentNullException(nameof(options));
        }
        if (!PlacedBeam.TryRead(beamOccurrence, _profileLibrary, out PlacedBeam beam))
        {
            throw new InvalidOperationException("Select a beam created with GalnoNia.");
        }

        // One placement is made per rib, measured from the reference edge along the beam.
        IReadOnlyList<EndplatePlacement> placements = RibGeometry.Compute(
            beam,
            RibGeometry.MeasureAlong(beam, reference),
            RibGeometry.MeasureDirection(beam, reference),
            options);

        var assemblyDocument = GetActiveAssemblyDocument();
        var folder = GetConnectionsFolder(assemblyDocument);
        var connectionId = Guid.NewGuid().ToString("N");
        string beamFile = OccurrenceScope.ReferencedFile(beam.Occurrence);
        var instances = 0;

        WeldmentScope scope = null;
        try
        {
            scope = _weldmentService.EnsureFor(beamOccurrence, assemblyDocument, folder);
            foreach (EndplatePlacement placement in placements)
            {
                // Each rib gets its own reserved file name, so each rib is a separate part.
                string fileName = PartFileNaming.Reserve(folder, "RB-" + beam.Size.Designation, ".ipt");
                var description = $"Rib {placement.WidthCm * 10d:0.#}x{placement.HeightCm * 10d:0.#}x{options.ThicknessMm:0.#} mm";

                PartDocument partDocument = _plateBuilder.CreatePlatePart(placement, description, options.MaterialName, fileName, folder);
                try
                {
                    string referencedFile = System.IO.Path.Combine(folder, fileName + ".ipt");
                    ComponentOccurrence rib = scope.Definition.Occurrences.Add(referencedFile, placement.PrimaryTransform);
                    rib.Grounded = true;

                    // Nothing on the beam is trimmed, and Remove writes the trim back as zero.
                    AttributeSet set = OccurrenceAttributes.TryGetSet(rib, AttributeSetName, true);
                    if (set != null)
                    {
                        OccurrenceAttributes.Set(set, "Id", connectionId);
                        OccurrenceAttributes.Set(set, "Type", RibType);
                        OccurrenceAttributes.Set(set, "Beam", beamFile ?? string.Empty);
                        OccurrenceAttributes.Set(set, "BeamTrimMm", 0d);
                    }
                    instances++;
                }
                finally
                {
                    TryCloseDocument(partDocument);
                }
            }
        }
        finally
        {
            assemblyDocument.Update2(true);
        }
        CloseWeldmentWindow(scope);
        try { assemblyDocument.Activate(); } catch { }
        ConnectionBrowserFolders.File(assemblyDocument);
        return instances;
    }

    /// <summary>
    /// The occurrence of a member with the given file, as reached from the top assembly:
    /// through its weldment where it has one, so that weldment is found again.
    /// Miterplate welding replaces the picked member with a weldment occurrence that
    /// references the same file, so the second member has to be found that way.
    /// </summary>
    private static ComponentOccurrence FindMemberByFile(
        AssemblyDocument assemblyDocument,
        string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return null;
        }

        foreach ((ComponentOccurrence occurrence, ComponentOccurrence container) in WalkOccurrences(assemblyDocument.ComponentDefinition))
        {
            // Only frame members are matched. Other occurrences that reference the same file are
            // skipped, and the first match in walk order wins.
            if (FrameStructureService.IsMember(occurrence)
                && string.Equals(
                    OccurrenceScope.ReferencedFile(occurrence),
                    filePath,
                    StringComparison.OrdinalIgnoreCase))
            {
                return WeldmentService.TryGetMember(container) ?? occurrence;
            }
        }
        return null;
    }

    /// <summary>
    /// One of the two miterplates - welded into its beam's own scope.
    /// </summary>
    private int PlaceOneSide(
        EndplatePlacement placement,
        PlacedBeam beam,
        WeldmentScope scope,
        string folder,
        string connectionId,
        EndplateOptions plate,
        string prefix)
    {
        string fileName = PartFileNaming.Reserve(folder, prefix + beam.Size.Designation, ".ipt");
        var description = $"Miter plate {placement.WidthCm * 10d:0.#}x{placement.HeightCm * 10d:0.#}x{plate.ThicknessMm:0.#} mm";

        PartDocument partDocument = _plateBuilder.CreatePlatePart(placement, description, plate.MaterialName, fileName, folder);
        try
        {
            string referencedFile = System.IO.Path.Combine(folder, fileName + ".ipt");
            ComponentOccurrence instance = scope.Definition.Occurrences.Add(referencedFile, placement.PrimaryTransform);
            instance.Grounded = true;
            // Each side trims its own beam end by the distance that one end was shortened by. The
            // beam is read as its weldment holds it, since welding replaced the picked occurrence.
            WriteConnectionAttributes(instance, connectionId, OccurrenceScope.ReferencedFile(scope.Beam),
                (beam.LengthCm - placement.NewBeamLengthCm) * 10d, placement.ShortenAtStart, plate);

            OccurrenceAttributes.Set(OccurrenceAttributes.TryGetSet(instance, AttributeSetName, true), "Type", MiterplateType);
            return 1;
        }
        finally
        {
            TryCloseDocument(partDocument);
        }
    }

    /// <summary>
    /// Saves and closes the weldment's own document once every part is in it.
    /// </summary>
    private static void CloseWeldmentWindow(WeldmentScope scope)
    {
        try
        {
            Inventor.Document document = scope?.Definition?.Document as Inventor.Document;
            if (document != null)
            {
                document.Save2(true);
                document.Close(true);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The connections in the active assembly that involve the picked beam, or the connection
    /// the picked part belongs to.
    /// </summary>
    public List<ConnectionInfo> FindConnections(ComponentOccurrence picked)
    {
        // Connection Ids are matched exactly, because they are GUID strings written with format
        // "N".
        var byId = new Dictionary<string, ConnectionInfo>(StringComparer.Ordinal);
        var wanted = new HashSet<string>(StringComparer.Ordinal);
        if (picked == null)
        {
            return new List<ConnectionInfo>();
        }

        string pickedFile = OccurrenceScope.ReferencedFile(picked);
        string pickedId = ReadConnectionId(picked);

        // Everything tagged anywhere in the document, including parts nested in a weldment.
        foreach ((ComponentOccurrence current, ComponentOccurrence container) in WalkOccurrences(GetActiveAssemblyDocument().ComponentDefinition))
        {
            // Tags are read from the native occurrence, because proxies seen through a weldment
            // may not carry the attribute set.
            AttributeSet set = OccurrenceAttributes.TryGetSet(OccurrenceScope.Native(current), AttributeSetName, create: false);
            if (set == null)
            {
                continue;
            }
            string id = OccurrenceAttributes.GetString(set, "Id");
            if (string.IsNullOrEmpty(id))
            {
                continue;
            }
            string beamFile = OccurrenceAttributes.GetString(set, "Beam");

            // A connection belongs when one of its parts has the picked file as its beam, or when
            // it is the picked part's; it then holds every part that shares its Id, so the other
            // plate of a miter, tagged with its own beam, comes with it.
            bool byBeam = !string.IsNullOrEmpty(pickedFile)
                && string.Equals(beamFile, pickedFile, StringComparison.OrdinalIgnoreCase);
            bool belongs = byBeam
                           || (!string.IsNullOrEmpty(pickedId) && string.Equals(id, pickedId, StringComparison.Ordinal));
            if (belongs)
            {
                wanted.Add(id);
            }

            // The first part met for an Id fixes the type, beam, trim and end shown and learnt; when
            // it is not tagged with the picked beam, the first part that is fixes the beam, trim and
            // end instead, so a connection reached through a beam reports that beam's own.
            // DeleteConnection reads each part's own trim. Other parts only add themselves and their
            // weldment.
            if (!byId.TryGetValue(id, out ConnectionInfo info))
            {
                info = new ConnectionInfo { Id = id, ConnectionType = OccurrenceAttributes.GetString(set, "Type") };
                byId[id] = info;
            }
            if (info.Parts.Count == 0 || (byBeam && !string.Equals(info.BeamFile, pickedFile, StringComparison.OrdinalIgnoreCase)))
            {
                info.BeamFile = beamFile;
                info.BeamTrimMm = OccurrenceAttributes.GetDouble(set, "BeamTrimMm");
                // Read back off a placed connection, so removal knows which end was trimmed.
                info.ShortenedAtStart = OccurrenceAttributes.GetFlag(set, "ShortenAtStart");
            }
            info.Parts.Add(current);
            // The weldments the connection's parts sit in are collected with it.
            if (container != null && WeldmentService.IsWeldment(container) && !info.Weldments.Contains(container))
            {
                info.Weldments.Add(container);
            }
        }
        return byId.Values.Where(info => wanted.Contains(info.Id)).ToList();
    }

    /// <summary>
    /// Writes the connection tags onto a part - used to retag parts copied off a tagged
    /// master, which would otherwise report themselves as one connection to everything
    /// looking for tags by Id.
    /// </summary>
    public static void TagConnectionPart(ComponentOccurrence occurrence, string connectionId, string type)
    {
        AttributeSet set = OccurrenceAttributes.TryGetSet(occurrence, AttributeSetName, create: true);
        if (set == null)
        {
            return;
        }
        OccurrenceAttributes.Set(set, "Id", connectionId);
        OccurrenceAttributes.Set(set, "Type", type);
    }

    /// <summary>
    /// True when the occurrence is part of a connection - used to refuse tagging one
    /// part as another connection, which would leave it belonging to both.
    /// </summary>
    public static bool IsConnectionPart(ComponentOccurrence occurrence)
    {
        return OccurrenceAttributes.TryGetSet(OccurrenceScope.Native(occurrence), AttributeSetName, create: false) != null;
    }

    /// <summary>
    /// Every occurrence below a definition, with the occurrence each sits inside - its
    /// weldment, for a part nested in one - so a connection can be recognised whether it
    /// is directly in the assembly or inside some other member's weldment.
    /// </summary>
    private static IEnumerable<(ComponentOccurrence occurrence, ComponentOccurrence container)>
        WalkOccurrences(AssemblyComponentDefinition definition, ComponentOccurrence container = null)
    {
        // The walk is depth-first. The container is the immediate parent occurrence, or null at
        // the top level.
        foreach (ComponentOccurrence occurrence in definition.Occurrences)
        {
            yield return (occurrence, container);
            if (occurrence.Definition is AssemblyComponentDefinition nested)
            {
                foreach ((ComponentOccurrence inner, ComponentOccurrence innerContainer) in WalkOccurrences(nested, occurrence))
                {
                    yield return (inner, innerContainer);
                }
            }
        }
    }

    /// <summary>
    /// Deletes a connection and restores the beam it came from, shortening included.
    /// </summary>
    public void DeleteConnection(ConnectionInfo connection, bool deleteFiles)
    {
        if (connection == null)
        {
            throw new ArgumentNullException(nameof(connection));
        }

        AssemblyDocument assemblyDocument = GetActiveAssemblyDocument();
        // The beam is restored before the parts are deleted, while the connection's weldment is
        // still in place to find it in.
        RestoreBeam(assemblyDocument, connection);
        foreach (ComponentOccurrence occurrence in connection.Parts)
        {
            RemoveOccurrence(occurrence, deleteFiles);
        }

        // The assembly is updated once, after every part is removed.
        assemblyDocument.Update2(true);

        // Browser folders left empty are removed.
        ConnectionBrowserFolders.RemoveEmpty(assemblyDocument);
    }

    /// <summary>
    /// Puts the beam back to the length it had before shortening, finding it by its file
    /// since the beam of a selected connection is usually nested in its weldment.
    /// </summary>
    private void RestoreBeam(AssemblyDocument assemblyDocument, ConnectionInfo connection)
    {
        // Each part carries the trim of its own beam: the two plates of a miter connection trim
        // two beams, while double end plates repeat one beam's trim, which is added back once.
        var restored = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ComponentOccurrence part in connection.Parts)
        {
            AttributeSet set = OccurrenceAttributes.TryGetSet(OccurrenceScope.Native(part), AttributeSetName, create: false);
            double trimMm = OccurrenceAttributes.GetDouble(set, "BeamTrimMm");
            string beamFile = OccurrenceAttributes.GetString(set, "Beam");
            // Parts with no stored trim, such as bolts, ribs, gussets and cleats, leave the beam
            // untouched.
            if (Math.Abs(trimMm) < 1e-6 || !restored.Add(beamFile))
            {
                continue;
            }

            ComponentOccurrence beamOccurrence = FindByFile(assemblyDocument, beamFile);
            if (beamOccurrence == null || !PlacedBeam.TryRead(beamOccurrence, _profileLibrary, out PlacedBeam beam))
            {
                continue;
            }
            // The stored mm are added back in cm at the same end. For example, 298.5 cm + 15/10 =
            // 300 cm.
            SetBeamLength(beam, beam.LengthCm + (trimMm / 10d), OccurrenceAttributes.GetFlag(set, "ShortenAtStart"));
        }
    }

    /// <summary>
    /// Cuts the end of a beam back to a plane, leaving the given gap.
    /// </summary>
    private static void CutMemberBackFrom(PlacedBeam member, Plane plane, double gapCm)
    {
        MemberLengthService.FitToPlane(member, plane, gapCm, false, true);
    }

    private static void SetBeamLength(PlacedBeam beam, double newLengthCm, bool atStart)
    {
        MemberLengthService.SetLength(beam, newLengthCm, atStart);
    }

    /// <summary>
    /// The extrude that sets a beam's length - the first extrude feature of the part,
    /// or null when there is none.
    /// </summary>
    private static ExtrudeFeature FindLengthExtrude(PartDocument partDocument)
    {
        try
        {
            ExtrudeFeatures features = partDocument.ComponentDefinition.Features.ExtrudeFeatures;
            // Inventor collections are 1-based, so index 1 is the first extrude.
            return features.Count > 0 ? features[1] : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Moves an occurrence along a direction by a distance, keeping its grounded state.
    /// </summary>
    private static void ShiftOccurrence(ComponentOccurrence occurrence, V3 direction, double distanceCm)
    {
        if (Math.Abs(distanceCm) < 1e-9)
        {
            return;
        }

        // Ungrounded for the move, then restored.
        bool wasGrounded = occurrence.Grounded;
        occurrence.Grounded = false;
        try
        {
            // The changed matrix only takes effect when it is assigned back to Transformation.
            Matrix transform = occurrence.Transformation;
            Vector translation = transform.Translation;
            // For example, a unit direction (1, 0, 0) with 2.5 cm moves the occurrence 2.5 cm
            // along X.
            V3 move = direction * distanceCm;
            translation.X += move.X;
            translation.Y += move.Y;
            translation.Z += move.Z;
            transform.SetTranslation(translation, false);
            occurrence.Transformation = transform;
        }
        finally
        {
            occurrence.Grounded = wasGrounded;
        }
    }

    private static void WriteConnectionAttributes(
        ComponentOccurrence occurrence,
        string connectionId,
        string beamFile,
        double beamTrimMm,
        bool shortenAtStart,
        EndplateOptions options)
    {
        // Every caller's plate, bolt and stub go through here, so they all get Type EndplateType.
        // Base plates and miter plates overwrite the type afterwards.
        AttributeSet set = OccurrenceAttributes.TryGetSet(occurrence, AttributeSetName, create: true);
        if (set == null)
        {
            return;
        }
        OccurrenceAttributes.Set(set, "Id", connectionId);
        OccurrenceAttributes.Set(set, "Type", EndplateType);
        OccurrenceAttributes.Set(set, "Beam", beamFile ?? string.Empty);
        OccurrenceAttributes.Set(set, "BeamTrimMm", beamTrimMm);
        OccurrenceAttributes.SetFlag(set, "ShortenAtStart", shortenAtStart);
        // Everything needed to reopen the dialog with the same values. The group is stored as
        // count plus spacing, both directions, so reopening restores what was typed.
        OccurrenceAttributes.Set(set, "Left", options.LeftDistanceMm);
        OccurrenceAttributes.Set(set, "Right", options.RightDistanceMm);
        OccurrenceAttributes.Set(set, "Upper", options.UpperDistanceMm);
        OccurrenceAttributes.Set(set, "Lower", options.LowerDistanceMm);
        OccurrenceAttributes.Set(set, "Thickness", options.ThicknessMm);
        OccurrenceAttributes.Set(set, "Rotation", options.RotationDeg);
        OccurrenceAttributes.Set(set, "Gap", options.GapMm);
        OccurrenceAttributes.SetFlag(set, "DoublePlate", options.DoublePlate);
        OccurrenceAttributes.SetFlag(set, "PropagateHoles", options.PropagateHoles);
        OccurrenceAttributes.Set(set, "HoleDiameter", options.HoleDiameterMm);
        // Counts are stored as doubles, the same kind as the other numeric values.
        OccurrenceAttributes.Set(set, "Rows", (double)options.RowCount);
        OccurrenceAttributes.Set(set, "FirstRow", options.FirstRowOffsetMm);
        OccurrenceAttributes.Set(set, "RowSpacing", options.RowSpacingMm);
        OccurrenceAttributes.Set(set, "Columns", (double)options.ColumnCount);
        OccurrenceAttributes.Set(set, "ColumnSpacing", options.ColumnSpacingMm);
        OccurrenceAttributes.Set(set, "Material", options.MaterialName ?? string.Empty);
    }

    private static string ReadConnectionId(ComponentOccurrence occurrence)
    {
        return OccurrenceAttributes.GetString(
            OccurrenceAttributes.TryGetSet(OccurrenceScope.Native(occurrence), AttributeSetName, create: false),
            "Id");
    }

    private static ComponentOccurrence FindByFile(AssemblyDocument assemblyDocument, string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            return null;
        }
        // Unlike FindMemberByFile, this matches any occurrence, not only members. The first match
        // in walk order is returned.
        foreach ((ComponentOccurrence occurrence, _) in WalkOccurrences(assemblyDocument.ComponentDefinition))
        {
            if (string.Equals(OccurrenceScope.ReferencedFile(occurrence), filePath, StringComparison.OrdinalIgnoreCase))
            {
                return occurrence;
            }
        }
        return null;
    }

    private static void RemoveOccurrence(ComponentOccurrence occurrence, bool deleteFile)
    {
        string path = null;
        if (deleteFile)
        {
            try
            {
                // The path is read before the delete, because the occurrence can no longer be
                // queried afterwards.
                path = occurrence.ReferencedDocumentDescriptor?.FullDocumentName;
            }
            catch
            {
            }
        }

        try
        {
            occurrence.Delete();
        }
        catch
        {
            // If the occurrence could not be deleted, its file is kept as well.
            return;
        }

        if (!string.IsNullOrEmpty(path))
        {
            try
            {
                // File errors are ignored, so the part is still removed from the assembly even if
                // the file could not be deleted.
                System.IO.File.Delete(path);
            }
            catch
            {
            }
        }
    }

    private static AssemblyDocument GetActiveAssemblyDocument()
    {
        var assemblyDocument = AddInContext.App.ActiveDocument as AssemblyDocument;
        if (assemblyDocument == null)
        {
            // Every connection command works in the active document, which must be an assembly.
            throw new InvalidOperationException("Open an assembly (.iam) to work with connections.");
        }
        return assemblyDocument;
    }

    private static string GetConnectionsFolder(AssemblyDocument assemblyDocument)
    {
        var assemblyPath = assemblyDocument.FullFileName;
        // An unsaved assembly has no folder to place the Connections folder next to.
        if (string.IsNullOrWhiteSpace(assemblyPath))
        {
            throw new InvalidOperationException("Save the assembly before creating connections.");
        }

        // All connection parts go in one Connections folder beside the assembly file.
        return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(assemblyPath) ?? string.Empty, ConnectionsFolderName);
    }

    private static void TrySave(PartDocument document)
    {
        try
        {
            // Save errors are ignored; the caller goes on to place the file as it is on disk.
            document.Save2(SaveDependents: true);
        }
        catch
        {
        }
    }

    private static void TryCloseDocument(PartDocument document)
    {
        try
        {
            // Closing skips the save. Whatever is on disk at this point is what the occurrences
            // use.
            document.Close(SkipSave: true);
        }
        catch
        {
        }
    }
}
