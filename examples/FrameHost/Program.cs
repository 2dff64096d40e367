using System;
using System.Globalization;
using System.IO;
using System.Linq;
using GalnoNia;
using Inventor;

namespace FrameHost
{
    /// <summary>
    /// Does the host's part for the add-in: makes the stand-in Inventor application, an assembly
    /// whose 3D sketch holds the skeleton's lines (when a skeleton file is given), loads the add-in
    /// and runs the main window. Usage: FrameHost [skeleton.txt [folder]]; each skeleton row is
    /// "x1 y1 z1 x2 y2 z2" in millimetres.
    /// </summary>
    public static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            var app = new Inventor.Application();

            if (args.Length > 0)
            {
                string folder = Path.GetFullPath(args.Length > 1 ? args[1] : Path.GetDirectoryName(Path.GetFullPath(args[0])));
                OpenSkeleton(app, args[0], folder);
            }

            app.Visible = true;
            var server = new StandardAddInServer();
            server.Activate(new ApplicationAddInSite(app), true);
            try
            {
                System.Windows.Forms.Application.Run(app.MainWindow);
            }
            finally
            {
                server.Deactivate();
            }
        }

        /// <summary>Makes and saves an assembly in the folder whose 3D sketch holds the skeleton's lines.</summary>
        public static AssemblyDocument OpenSkeleton(Inventor.Application app, string skeletonFile, string folder)
        {
            var assembly = (AssemblyDocument)app.Documents.Add(DocumentTypeEnum.kAssemblyDocumentObject,
                app.FileManager.GetTemplateFile(DocumentTypeEnum.kAssemblyDocumentObject,
                    SystemOfMeasureEnum.kMetricSystemOfMeasure, DraftingStandardEnum.kDefault_DraftingStandard), true);
            var sketch = assembly.ComponentDefinition.Sketches3D.Add();
            TransientGeometry tg = app.TransientGeometry;

            foreach (string row in File.ReadAllLines(skeletonFile))
            {
                double[] mm = row.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                    .Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                if (mm.Length < 6)
                    continue;
                sketch.SketchLines3D.AddByTwoPoints(
                    tg.CreatePoint(mm[0] / 10, mm[1] / 10, mm[2] / 10),
                    tg.CreatePoint(mm[3] / 10, mm[4] / 10, mm[5] / 10));
            }

            Directory.CreateDirectory(folder);
            assembly.SaveAs(Path.Combine(folder, Path.GetFileNameWithoutExtension(skeletonFile) + ".iam"), false);
            return assembly;
        }
    }
}
