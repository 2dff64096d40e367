/*
 * Writes a sample end-plate preset file and reads such files back into EndplatePreset records.
 * Read picks the separator from the header line, splits each later non-blank line, and maps the
 * cells to options by heading name, so columns may come in any order. A row without a Name is
 * skipped. A missing, empty or unparseable numeric cell leaves the EndplateOptions default in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GalnoNia.Models.Steel;

namespace GalnoNia.Services.Steel;

public static class EndplatePresetCsv
{
    private static readonly string[] Separators = new[] { ";", "\t", "," };

    public const string Header = "Name;Profile;LeftOffset;RightOffset;TopOffset;BottomOffset;Thickness;Angle;Gap;HoleDiameter;Rows;FirstRowOffset;RowSpacing;Columns;ColumnSpacing;Bolt";

    public static void WriteTemplate(string path)
    {
        string[] lines =
        {
            Header,
            "IH1B 240x27;HEB 240;0;0;20;20;27;0;0;26;2;70;230;2;45;EN 14399-4 M24 x 90 - 10.9",
            "IH1A 180x20;IPE 180;0;0;20;20;20;0;0;22;2;60;120;2;40;EN 14399-4 M20 x 70 - 10.9",
        };
        // A bare file name has no directory part, and goes into the current one.
        string directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        File.WriteAllLines(path, lines);
    }

    public static IReadOnlyList<EndplatePreset> Read(string path)
    {
        List<EndplatePreset> presets = new();
        string[] lines = File.ReadAllLines(path);
        // A file holding only a header, or nothing at all, gives an empty list.
        if (lines.Length < 2)
            return presets;
        string separator = PickSeparator(lines[0]);
        string[] headings = Split(lines[0], separator);
        for (int row = 1; row < lines.Length; row++)
        {
            if (string.IsNullOrWhiteSpace(lines[row]))
                continue;
            string[] cells = Split(lines[row], separator);
            EndplatePreset? preset = ReadRow(headings, cells);
            if (preset != null)
                presets.Add(preset);
        }
        return presets;
    }

    private static EndplatePreset? ReadRow(string[] headings, string[] cells)
    {
        string Cell(string heading)
        {
            // Headings match case-insensitively; an unknown heading, or a row shorter than the
            // header, gives an empty string rather than an error.
            int column = Array.FindIndex(headings, h => string.Equals(h, heading, StringComparison.OrdinalIgnoreCase));
            return column < 0 || column >= cells.Length ? string.Empty : cells[column].Trim();
        }

        string name = Cell("Name");
        if (string.IsNullOrWhiteSpace(name))
            return null;

        EndplateOptions options = new EndplateOptions();
        void Number(string text, Action<double> apply)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;
            // A decimal comma is turned into a point before parsing with the invariant culture, so
            // "12,5" reads as 12.5; text that still fails to parse leaves the option unchanged.
            if (double.TryParse(text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double value))
                apply(value);
        }

        Number(Cell("LeftOffset"), v => options.LeftDistanceMm = v);
        Number(Cell("RightOffset"), v => options.RightDistanceMm = v);
        Number(Cell("TopOffset"), v => options.UpperDistanceMm = v);
        Number(Cell("BottomOffset"), v => options.LowerDistanceMm = v);
        Number(Cell("Thickness"), v => options.ThicknessMm = v);
        Number(Cell("Angle"), v => options.RotationDeg = v);
        Number(Cell("Gap"), v => options.GapMm = v);
        Number(Cell("HoleDiameter"), v => options.HoleDiameterMm = v);
        // Counts are rounded to the nearest whole number, so "2.6" becomes 3.
        Number(Cell("Rows"), v => options.RowCount = (int)Math.Round(v));
        Number(Cell("FirstRowOffset"), v => options.FirstRowOffsetMm = v);
        Number(Cell("RowSpacing"), v => options.RowSpacingMm = v);
        Number(Cell("Columns"), v => options.ColumnCount = (int)Math.Round(v));
        Number(Cell("ColumnSpacing"), v => options.ColumnSpacingMm = v);

        return new EndplatePreset
        {
            Name = name,
            ProfileDesignation = Cell("Profile"),
            BoltDesignation = Cell("Bolt"),
            Options = options,
        };
    }

    private static string PickSeparator(string header)
    {
        // The separator that cuts the header into the most pieces wins; the standard Header splits
        // into 16 on ";" and stays whole on tab or ",". On a tie the sort keeps array order, so
        // ";" comes before tab and ",".
        return Separators.OrderByDescending(separator => header.Split(new[] { separator }, StringSplitOptions.None).Length).First();
    }

    private static string[] Split(string line, string separator)
    {
        // Each cell loses surrounding spaces and then quote characters, so a quoted cell reads as
        // bare text; a separator inside quotes still splits the cell.
        return line.Split(new[] { separator }, StringSplitOptions.None).Select(cell => cell.Trim().Trim('"')).ToArray();
    }
}
