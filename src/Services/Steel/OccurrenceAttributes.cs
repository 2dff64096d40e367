using System;
using Inventor;

namespace GalnoNia.Services.Steel
{
    /// <summary>
    /// The member tag an occurrence carries. Only the set name is Inventor-facing; the helpers
    /// keep the "does it exist, coerce the value" noise out of the services that use it.
    /// </summary>
    public static class OccurrenceAttributes
    {
        /// <summary>The attribute set returned, created on the occurrence if asked for and missing.</summary>
        public static AttributeSet TryGetSet(ComponentOccurrence occurrence, string setName, bool create)
        {
            if (occurrence == null)
                return null;

            // AttributeSets throws on a missing name rather than returning null, so the catch is
            // the "not found" path.
            try
            {
                return occurrence.AttributeSets[setName];
            }
            catch
            {
                // Fall through and create - or report it missing.
            }

            if (!create)
                return null;

            try
            {
                // Only reached when the lookup failed; a failed Add also reports the set as
                // missing.
                return occurrence.AttributeSets.Add(setName, false);
            }
            catch
            {
                return null;
            }
        }

        public static void CopySet(ComponentOccurrence source, ComponentOccurrence target, string setName)
        {
            // No source set means nothing to copy, and no empty set is created on the target.
            AttributeSet sourceSet = TryGetSet(source, setName, false);
            if (sourceSet == null)
                return;

            AttributeSet targetSet = TryGetSet(target, setName, true);
            if (targetSet == null)
                return;

            // Values go through Set, so only string and double values can create new attributes on
            // the target; others are only written when the attribute already exists.
            foreach (Inventor.Attribute attribute in sourceSet)
            {
                try
                {
                    Set(targetSet, attribute.Name, attribute.Value);
                }
                catch
                {
                    // A value that will not coerce is skipped rather than aborting the copy.
                }
            }
        }

        public static void Set(AttributeSet attributeSet, string name, object value)
        {
            if (attributeSet == null)
                return;

            try
            {
                // Overwriting an existing attribute keeps its type, so a value of another type may
                // throw and fall through to Add.
                attributeSet[name].Value = value;
                return;
            }
            catch
            {
                // The attribute does not exist yet - Item throws rather than returning null.
            }

            try
            {
                // Only strings and doubles can be added; any other value type for a new name is
                // silently dropped.
                if (value is string text)
                    attributeSet.Add(name, ValueTypeEnum.kStringType, text);
                else if (value is double number)
                    attributeSet.Add(name, ValueTypeEnum.kDoubleType, number);
            }
            catch
            {
                // Swallowed so one failed tag does not abort creating the rest of the frame.
            }
        }

        /// <summary>
        /// Flags are stored as the strings "1" and "0", and GetFlag treats anything other than "1"
        /// as false.
        /// </summary>
        public static void SetFlag(AttributeSet attributeSet, string name, bool value) =>
            Set(attributeSet, name, value ? "1" : "0");

        public static string GetString(AttributeSet attributeSet, string name)
        {
            try
            {
                // A missing attribute or a non-string value both read as empty.
                return attributeSet[name].Value as string ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        public static double GetDouble(AttributeSet attributeSet, string name)
        {
            try
            {
                return Convert.ToDouble(attributeSet[name].Value);
            }
            catch
            {
                // A missing or non-numeric value reads as zero, indistinguishable from a stored
                // zero.
                return 0;
            }
        }

        /// <summary>
        /// Rounds rather than truncates, so a stored 2.6 reads as 3.
        /// </summary>
        public static int GetInt(AttributeSet attributeSet, string name) =>
            (int)Math.Round(GetDouble(attributeSet, name));

        public static bool GetFlag(AttributeSet attributeSet, string name) => GetString(attributeSet, name) == "1";
    }
}
