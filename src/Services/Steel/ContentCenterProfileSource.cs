/*
 * Turns Content Center profile categories into SteelProfileFamily objects whose size rows are read
 * only when first needed. LoadFamilies walks the fixed category table, skips blank-named and
 * imperial families, and records each family's category key and display name by its ID for later
 * lookup. CreateDeferredFamily builds one family from a category key and display name without
 * listing any. Each row goes through a section-specific mapper that takes each dimension from the
 * first listed column with a positive value. The mapper returns null for rows whose values are out
 * of range or geometrically impossible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalnoNia.Models.Steel;

namespace GalnoNia.Services.Steel
{
    // Reads profile sections straight from the Autodesk Content Center.
    public sealed class ContentCenterProfileSource
    {
        private readonly ContentCenterService _contentCenter;
        /// <summary>
        /// Both maps are keyed by family ID, ignoring case, and only AddCategory fills them.
        /// Families from CreateDeferredFamily, or any lookup made before LoadFamilies, therefore
        /// get null from CategoryKeyFor and DisplayNameFor.
        /// </summary>
        private readonly Dictionary<string, string> _categoryKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _displayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public ContentCenterProfileSource(ContentCenterService contentCenter = null)
        {
            _contentCenter = contentCenter ?? new ContentCenterService();
        }

        // The Inventor category key a family was listed under.
        public string CategoryKeyFor(string familyId)
        {
            return _categoryKeys.TryGetValue(familyId, out var key) ? key : null;
        }

        // The Content Center row key a family was listed under (its Display Name).
        public string DisplayNameFor(string familyId)
        {
            return _displayNames.TryGetValue(familyId, out var name) ? name : null;
        }

        public bool IsAvailable => _contentCenter.IsAvailable;

        // Every metric family the Content Center offers, grouped by shape.
        public IReadOnlyList<SteelProfileFamily> LoadFamilies()
        {
            var families = new List<SteelProfileFamily>();
            // Square and Rectangular Tubes share one path, so each hollow family is listed twice,
            // once per type and under different IDs, and MapHollowRect keeps only the rows that
            // match each type.
            foreach (var category in Categories)
            {
                AddCategory(families, category.Key, category.Path, category.FallbackType, MapperFor(category.FallbackType));
            }

            return families;
        }

        // A family with no section rows read yet; the sections are pulled on first use.
        public SteelProfileFamily CreateDeferredFamily(string categoryKey, string displayName, string standard, SteelProfileSectionType sectionType)
        {
            // An unknown category key or a blank display name gives null rather than a family.
            var categoryPath = PathFor(categoryKey);
            if (categoryPath == null || string.IsNullOrWhiteSpace(displayName))
            {
                return null;
            }

            // The ID has the same form as in AddCategory, so category "I-Beams" with display name
            // "HEB" gives "CC-I-Beams-HEB" either way.
            var family = new SteelProfileFamily
            {
                Id = "CC-" + categoryKey + "-" + displayName,
                Name = "(CC) " + displayName,
                Standard = standard ?? string.Empty,
                SectionType = sectionType
            };

            // The Content Center family is found by path and display name only when its sizes are
            // first requested. If it is not found, the family gets an empty size list.
            family.DeferSizes(_ =>
            {
                var ccFamily = _contentCenter.FindFamily(categoryPath, displayName);
                return ccFamily != null ? ReadSizes(ccFamily, sectionType, MapperFor(sectionType)) : new List<SteelProfileSize>();
            });
            return family;
        }

        private static string[] PathFor(string categoryKey)
        {
            // Keys are matched ignoring case, and the first matching entry wins.
            foreach (var category in Categories)
            {
                if (string.Equals(category.Key, categoryKey, StringComparison.OrdinalIgnoreCase))
                {
                    return category.Path;
                }
            }

            return null;
        }

        // The row mapper for a section type.
        private static Func<ContentRowRef, SteelProfileSectionType, SteelProfileSize> MapperFor(SteelProfileSectionType type)
        {
            // The default branch serves I, U, T and any type not listed above.
            switch (type)
            {
                case SteelProfileSectionType.L: return MapAngle;
                case SteelProfileSectionType.Chs: return MapRoundTube;
                case SteelProfileSectionType.Round: return MapRoundBar;
                case SteelProfileSectionType.Shs:
                case SteelProfileSectionType.Rhs: return MapHollowRect;
                default: return MapIOrTeeOrChannel;
            }
        }

        private void AddCategory(
            List<SteelProfileFamily> families,
            string categoryKey,
            string[] categoryPath,
            SteelProfileSectionType fallbackType,
            Func<ContentRowRef, SteelProfileSectionType, SteelProfileSize> map)
        {
            IReadOnlyList<ContentFamilyRef> ccFamilies;
            // A category that fails to list is skipped, so the other categories still load.
            try
            {
                ccFamilies = _contentCenter.GetFamilies(categoryPath);
            }
            catch
            {
                return;
            }

            foreach (var ccFamily in ccFamilies)
            {
                if (string.IsNullOrWhiteSpace(ccFamily.DisplayName) || IsImperial(ccFamily))
                {
                    continue;
                }

                // An empty Standard falls back to the standard organisation.
                var family = new SteelProfileFamily
                {
                    Id = "CC-" + categoryKey + "-" + ccFamily.DisplayName,
                    Name = "(CC) " + ccFamily.DisplayName,
                    Standard = string.IsNullOrWhiteSpace(ccFamily.Standard) ? ccFamily.StandardOrganization : ccFamily.Standard,
                    SectionType = fallbackType
                };

                // The rows of a family are read only when its sizes are first needed.
                family.DeferSizes(_ => ReadSizes(ccFamily, fallbackType, map));
                families.Add(family);
                _categoryKeys[family.Id] = categoryKey;
                _displayNames[family.Id] = ccFamily.DisplayName;
            }
        }

        private List<SteelProfileSize> ReadSizes(
            ContentFamilyRef ccFamily,
            SteelProfileSectionType fallbackType,
            Func<ContentRowRef, SteelProfileSectionType, SteelProfileSize> map)
        {
            var sizes = new List<SteelProfileSize>();
            // Every candidate column is requested in one fetch. Rows without a designation are
            // skipped, as are rows the mapper rejects with null.
            foreach (var row in _contentCenter.GetRows(ccFamily, AllHeadings))
            {
                if (string.IsNullOrWhiteSpace(row.Designation))
                {
                    continue;
                }

                var size = map(row, fallbackType);
                if (size != null)
                {
                    // The mappers never set Designation, so it is copied from the row here.
                    size.Designation = row.Designation;
                    sizes.Add(size);
                }
            }

            return sizes;
        }

        // I, tee and channel sections all carry a height, width, web and flange; one mapper
        // serves them all.
        private static SteelProfileSize MapIOrTeeOrChannel(ContentRowRef row, SteelProfileSectionType sectionType)
        {
            var h = First(row, HeightHeadings);
            var b = First(row, WidthHeadings);
            var tw = First(row, WebHeadings);
            var tf = First(row, FlangeHeadings);
            // A missing column reads as zero, which IsSane rejects, and the height must exceed two
            // flange thicknesses.
            if (!IsSane(h) || !IsSane(b) || !IsSane(tw) || !IsSane(tf) || h <= tf * 2)
            {
                return null;
            }

            var r = First(row, RootRadiusHeadings);
            // The root radius drops to zero when it is at least three flange thicknesses or fills
            // half the gap beside the web. With B 100 and Tw 6 that limit is 47, and with Tf 10 a
            // radius of 30 is dropped while 12 is kept.
            if (r >= tf * 3 || r >= (b - tw) / 2)
            {
                r = 0;
            }

            return new SteelProfileSize { H = h, B = b, Tw = tw, Tf = tf, R = r, R2 = ToeRadius(row, tf) };
        }

        private static SteelProfileSize MapAngle(ContentRowRef row, SteelProfileSectionType sectionType)
        {
            var a = First(row, LegAHeadings);
            var t = First(row, AngleThicknessHeadings);
            var b = First(row, LegBHeadings);
            // A row with no usable second leg is read as an equal-leg angle.
            if (!IsSane(b))
            {
                b = a;
            }

            // Both legs must be longer than the thickness.
            if (!IsSane(a) || !IsSane(b) || !IsSane(t) || a <= t || b <= t)
            {
                return null;
            }

            var r = First(row, RootRadiusHeadings);
            if (r >= t * 3)
            {
                r = 0;
            }

            return new SteelProfileSize { LegA = a, LegB = b, T = t, R = r, R2 = ToeRadius(row, t) };
        }

        private static SteelProfileSize MapHollowRect(ContentRowRef row, SteelProfileSectionType sectionType)
        {
            var h = First(row, HeightHeadings);
            var b = First(row, WidthHeadings);
            var t = First(row, WallHeadings);
            if (!IsSane(h) || !IsSane(t) || h <= t * 2)
            {
                return null;
            }

            // A missing width makes the tube square.
            if (!IsSane(b))
            {
                b = h;
            }

            // Height and width within 0.51 of each other count as square. A 100 by 100.4 row is
            // square and kept only for Shs, while 100 by 50 is kept only for Rhs. Square sizes
            // also carry their side in A.
            var isSquare = Math.Abs(h - b) < 0.51;
            if (isSquare != (sectionType == SteelProfileSectionType.Shs))
            {
                return null;
            }

            return isSquare
                ? new SteelProfileSize { A = h, H = h, B = b, T = t }
                : new SteelProfileSize { H = h, B = b, T = t };
        }

        private static SteelProfileSize MapRoundTube(ContentRowRef row, SteelProfileSectionType sectionType)
        {
            var d = First(row, TubeDiameterHeadings);
            var t = First(row, WallHeadings);
            // The diameter must exceed twice the wall, or there is no bore.
            if (!IsSane(d) || !IsSane(t) || d <= t * 2)
            {
                return null;
            }

            return new SteelProfileSize { D = d, T = t };
        }

        private static SteelProfileSize MapRoundBar(ContentRowRef row, SteelProfileSectionType sectionType)
        {
            var d = First(row, BarDiameterHeadings);
            return IsSane(d) ? new SteelProfileSize { D = d } : null;
        }

        private static double ToeRadius(ContentRowRef row, double thicknessMm)
        {
            var r2 = First(row, ToeRadiusHeadings);
            // A toe radius is kept only when it is positive and smaller than the thickness;
            // anything else becomes zero.
            return r2 > 0 && r2 < thicknessMm ? r2 : 0;
        }

        /// <summary>
        /// Heading order is the priority: the first column that gives a positive number wins, and
        /// zero means none did.
        /// </summary>
        private static double First(ContentRowRef row, string[] headings)
        {
            foreach (var heading in headings)
            {
                var value = row.GetNumber(heading);
                if (value > 0)
                {
                    return value;
                }
            }

            return 0;
        }

        private static bool IsSane(double value)
        {
            // Accepts values strictly between 0.5 and 3000, so the zero from a missing column
            // fails.
            return value > 0.5 && value < 3000;
        }

        private static bool IsImperial(ContentFamilyRef family)
        {
            // Organisation, standard and display name are each checked. A family is imperial if
            // any of them contains "inch" anywhere or starts with one of the imperial organisation
            // codes, such as a standard beginning "ASTM".
            string[] standards = { family.StandardOrganization, family.Standard, family.DisplayName };
            foreach (var standard in standards)
            {
                if (string.IsNullOrWhiteSpace(standard))
                {
                    continue;
                }

                if (standard.IndexOf("inch", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }

                foreach (var token in ImperialOrganizations)
                {
                    if (standard.StartsWith(token, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static readonly string[] HeightHeadings = { "G_H", "h", "H", "Height", "Depth" };
        private static readonly string[] WidthHeadings = { "G_W", "Width B", "b", "B", "Width" };
        private static readonly string[] WebHeadings = { "G_T1", "s", "S", "tw", "Tw", "Web Thickness", "t1", "T1" };
        private static readonly string[] FlangeHeadings = { "G_T", "t", "T", "tf", "Tf", "Flange Thickness", "t2", "T2" };
        private static readonly string[] LegAHeadings = { "G_H", "a", "A", "Leg A", "Leg Length a" };
        private static readonly string[] LegBHeadings = { "G_W", "Leg B", "Leg Length b" };
        private static readonly string[] AngleThicknessHeadings = { "G_T", "t", "T", "s", "S", "Thickness" };
        private static readonly string[] RootRadiusHeadings = { "G_IR", "r", "R", "r1", "R1", "Radius r1" };
        private static readonly string[] ToeRadiusHeadings = { "G_ER", "r2", "R2", "Radius r2" };
        private static readonly string[] TubeDiameterHeadings = { "G_H", "G_D", "d", "D", "Diameter", "Outside Diameter", "OD" };
        private static readonly string[] BarDiameterHeadings = { "G_D", "d", "D", "Diameter" };
        /// <summary>
        /// "t", "T", "s" and "S" also appear in the flange, web or angle lists, so which dimension
        /// such a column fills depends only on the mapper reading it. AllHeadings below drops
        /// duplicates ignoring case, so "h" and "H" are requested once, under the spelling met
        /// first.
        /// </summary>
        private static readonly string[] WallHeadings = { "G_T", "t", "T", "s", "S", "Wall Thickness", "Thickness" };

        // Every column the mappers could need, requested in a single fetch.
        private static readonly string[] AllHeadings = HeightHeadings
            .Concat(WidthHeadings)
            .Concat(WebHeadings)
            .Concat(FlangeHeadings)
            .Concat(LegAHeadings)
            .Concat(LegBHeadings)
            .Concat(AngleThicknessHeadings)
            .Concat(RootRadiusHeadings)
            .Concat(ToeRadiusHeadings)
            .Concat(TubeDiameterHeadings)
            .Concat(BarDiameterHeadings)
            .Concat(WallHeadings)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Content Center categories by key, with their folder path and the section type their
        // families get. Square and rectangular tubes share one category and are told apart by size.
        private static readonly (string Key, string[] Path, SteelProfileSectionType FallbackType)[] Categories =
        {
            ("I-Beams", ContentCenterService.IBeams, SteelProfileSectionType.I),
            ("Channels", ContentCenterService.Channels, SteelProfileSectionType.U),
            ("Tees", ContentCenterService.Tees, SteelProfileSectionType.T),
            ("Angles", ContentCenterService.Angles, SteelProfileSectionType.L),
            ("Round Tubes", ContentCenterService.RoundTubes, SteelProfileSectionType.Chs),
            ("Round Bars", ContentCenterService.RoundBars, SteelProfileSectionType.Round),
            ("Square Tubes", ContentCenterService.SquareRectangularTubes, SteelProfileSectionType.Shs),
            ("Rectangular Tubes", ContentCenterService.SquareRectangularTubes, SteelProfileSectionType.Rhs)
        };

        // Organisation codes the Content Center tags the imperial shapes with.
        private static readonly string[] ImperialOrganizations =
        {
            "ANSI", "AISC", "ASTM", "ASME", "SAE", "AWS"
        };
    }
}
