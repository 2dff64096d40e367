using System;
using System.Collections.Generic;
using GalnoNia.Models.Steel;

namespace GalnoNia.Services.Steel
{
    /// <summary>Which connections, cuts and extra members a custom connection covers.</summary>
    public sealed class CustomConnectionSelection
    {
        public List<string> ConnectionIds { get; } = new List<string>();
        /// <summary>
        /// An empty list means every connection is wanted; once any id is added, only listed ids
        /// are.
        /// </summary>
        public bool Wants(string connectionId) => ConnectionIds.Count == 0 || ConnectionIds.Contains(connectionId);
        public List<string> CutNames { get; } = new List<string>();
        /// <summary>
        /// Unlike Wants, an empty list here wants no cut at all.
        /// </summary>
        public bool WantsCut(string name) => CutNames.Contains(name);
        public List<Inventor.ComponentOccurrence> AdditionalBeams { get; } = new List<Inventor.ComponentOccurrence>();
        /// <summary>Picked parts that are not structural beams.</summary>
        public List<Inventor.ComponentOccurrence> ExternalParts { get; } = new List<Inventor.ComponentOccurrence>();
    }

    /// <summary>One candidate connection for the picked pair, and how well they match it.</summary>
    public sealed class CustomConnectionMatch
    {
        /// <summary>
        /// The score is kept as given; nothing here limits it to 0..100.
        /// </summary>
        public CustomConnectionMatch(CustomConnectionDefinition definition, int score)
        {
            Definition = definition;
            Score = score;
        }

        public CustomConnectionDefinition Definition { get; }
        public int Score { get; }

        /// <summary>
        /// A full match shows just the description; anything under 100 adds the score, e.g.
        /// "[80%]".
        /// </summary>
        public override string ToString() =>
            Score >= 100
                ? Definition.Describe()
                : $"{Definition.Describe()}  [{Score}%]";
    }
}
