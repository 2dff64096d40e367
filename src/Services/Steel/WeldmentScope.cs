using Inventor;
namespace GalnoNia.Services.Steel
{
    /// <summary>
    /// A weldment, the member it holds, and the weldment's occurrence in the
    /// assembly a connection is being built in.
    /// </summary>
    public sealed class WeldmentScope
    {
        /// <summary>
        /// Values are stored as given; nothing here checks they belong together.
        /// </summary>
        public WeldmentScope(AssemblyComponentDefinition definition, ComponentOccurrence beam, ComponentOccurrence weldmentOccurrence)
        {
            Definition = definition;
            Beam = beam;
            WeldmentOccurrence = weldmentOccurrence;
        }

        /// <summary>
        /// The weldment's own assembly definition, which holds the member.
        /// </summary>
        public AssemblyComponentDefinition Definition { get; }

        /// <summary>
        /// The member, as the weldment holds it.
        /// </summary>
        public ComponentOccurrence Beam { get; }

        /// <summary>
        /// The weldment's occurrence in the assembly being edited.
        /// </summary>
        public ComponentOccurrence WeldmentOccurrence { get; }
    }
}
