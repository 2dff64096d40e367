using System;
using System.Linq;
using Inventor;
using GalnoNia.Core;


namespace GalnoNia.Services.Steel
{
    /// <summary>
    /// Gives a member its own delete scope.
    /// </summary>
    /// <remarks>
    /// EnsureFor wraps the member in a weldment assembly of its own, placed in the
    /// top-level assembly in the member's stead; Dissolve puts the member back and
    /// removes the wrapper.
    /// </remarks>
    public sealed class WeldmentService
    {
        /// <summary>Attribute set that marks a weldment this service created.</summary>
        public const string AttributeSetName = "GalnoNiaWeldment";
        private const string NamePrefix = "Weldment";

        /// <summary>
        /// Returns the member's weldment, creating it if there is none.
        /// </summary>
        /// <param name="beamOccurrence">The member as it sits in the assembly being edited.</param>
        /// <param name="topAssembly">The assembly a newly created weldment is placed in.</param>
        /// <param name="folder">Destination folder for a newly created weldment iam.</param>
        public WeldmentScope EnsureFor(ComponentOccurrence beamOccurrence, AssemblyDocument topAssembly, string folder)
        {
            if (beamOccurrence == null) throw new ArgumentNullException(nameof(beamOccurrence));

            ComponentOccurrence parent = OccurrenceScope.Containing(beamOccurrence);
            // A member already inside one of this service's weldments reuses it instead of nesting
            // another.
            if (parent != null && IsWeldment(parent))
                return new WeldmentScope((AssemblyComponentDefinition)parent.Definition, OccurrenceScope.Native(beamOccurrence), parent);

            return CreateAround(OccurrenceScope.Native(beamOccurrence), topAssembly, folder);
        }

        /// <summary>True when this occurrence is a weldment this service created.</summary>
        public static bool IsWeldment(ComponentOccurrence occurrence) =>
            OccurrenceAttributes.TryGetSet(OccurrenceScope.Native(occurrence), AttributeSetName, false) != null;

        /// <summary>The occurrence inside a weldment marked as a steel member.</summary>
        public static ComponentOccurrence TryGetMember(ComponentOccurrence weldmentOccurrence)
        {
            if (weldmentOccurrence == null || !IsWeldment(weldmentOccurrence)) return null;

            try { return weldmentOccurrence.SubOccurrences.Cast<ComponentOccurrence>().FirstOrDefault(FrameStructureService.IsMember); }
            catch { return null; }
        }

        /// <summary>
        /// Puts the member back in the top-level assembly at its location in the
        /// weldment, with its attributes, and removes the weldment, its iam file
        /// included.
        /// </summary>
        public void Dissolve(ComponentOccurrence weldmentOccurrence, AssemblyDocument topAssembly)
        {
            if (weldmentOccurrence == null || !IsWeldment(weldmentOccurrence)) return;

            var weldmentDefinition = weldmentOccurrence.Definition as AssemblyComponentDefinition;
            if (weldmentDefinition == null) return;

            // Only the first member found is restored; other contents are lost with the weldment.
            ComponentOccurrence member = weldmentDefinition.Occurrences.Cast<ComponentOccurrence>().FirstOrDefault(FrameStructureService.IsMember);
            if (member == null) return;

            string file = OccurrenceScope.ReferencedFile(member);
            Matrix location = member.Transformation;

            // The weldment's transformation is not applied, so this keeps the member's place only
            // when the weldment is placed at identity, as CreateAround places it.
            ComponentOccurrence restored = topAssembly.ComponentDefinition.Occurrences.Add(file, location);
            restored.Grounded = true;
            OccurrenceAttributes.CopySet(member, restored, "GalnoNia");

            string iamFile = OccurrenceScope.ReferencedFile(weldmentOccurrence);

            // A weldment that stays takes the restored copy back out, and the caller is told.
            try { weldmentOccurrence.Delete(); }
            catch { restored.Delete(); throw; }

            TryDeleteFile(iamFile);
        }

        /// <summary>
        /// Wraps the beam in a new weldment assembly saved in the folder, then puts
        /// that weldment into the top-level assembly in place of the beam.
        /// </summary>
        private WeldmentScope CreateAround(ComponentOccurrence beam, AssemblyDocument topAssembly, string folder)
        {
            string file = OccurrenceScope.ReferencedFile(beam);
            if (string.IsNullOrEmpty(file)) throw new InvalidOperationException("The beam has no part file to put into a weldment.");

            Matrix location = beam.Transformation;

            // Reserve picks a name not yet taken in the folder, so an existing weldment file is
            // not overwritten.
            string name = PartFileNaming.Reserve(folder, NamePrefix, ".iam");
            string iam = System.IO.Path.Combine(folder, name + ".iam");

            Inventor.Application app = AddInContext.App;

            string template = app.FileManager.GetTemplateFile(DocumentTypeEnum.kAssemblyDocumentObject, SystemOfMeasureEnum.kMetricSystemOfMeasure, DraftingStandardEnum.kDefault_DraftingStandard);
            _Document previous = app.ActiveDocument;
            // Opening the new document visible makes it active; the previous one is reactivated so
            // the edit continues there.
            AssemblyDocument weldment = (AssemblyDocument)app.Documents.Add(DocumentTypeEnum.kAssemblyDocumentObject, template, true);
            AddInContext.TryReactivate(previous);

            ComponentOccurrence created;
            try
            {
                // Saved before the member is added so the weldment has a file path to be placed
                // by.
                weldment.SaveAs(iam, false);
                created = weldment.ComponentDefinition.Occurrences.Add(file, location);
                created.Grounded = true;
                OccurrenceAttributes.CopySet(beam, created, "GalnoNia");
                weldment.Update2(true);
                weldment.Save2(true);
            }
            catch
            {
                // On failure the beam is still in place; only the half-built weldment is closed,
                // unsaved.
                TryClose(weldment);
                throw;
            }

            // Only after the weldment is saved and holds the member. A member that cannot be removed
            // stays where it was, and the weldment made for it is dropped.
            try { beam.Delete(); }
            catch { TryClose(weldment); TryDeleteFile(iam); throw; }

            // Identity placement keeps the member where it was, since inside the weldment it
            // carries its old location.
            ComponentOccurrence placed = topAssembly.ComponentDefinition.Occurrences.Add(iam, AddInContext.App.TransientGeometry.CreateMatrix());
            placed.Grounded = true;
            // This attribute set is what IsWeldment looks for.
            OccurrenceAttributes.Set(OccurrenceAttributes.TryGetSet(placed, AttributeSetName, true), "Created", DateTime.UtcNow.ToString("o"));

            return new WeldmentScope(weldment.ComponentDefinition, created, placed);
        }

        private static void TryDeleteFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try { System.IO.File.Delete(path); }
            catch { }
        }

        private static void TryClose(AssemblyDocument document)
        {
            try { document.Close(true); }
            catch { }
        }
    }
}
