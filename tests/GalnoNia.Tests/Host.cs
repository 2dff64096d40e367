using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GalnoNia.Licensing;
using Inventor;

namespace GalnoNia.Tests;

/// <summary>
/// The example host in a test: the stand-in application, optionally a saved assembly from skeleton
/// rows (mm), and the add-in activated on it.
/// </summary>
internal sealed class Host : IDisposable
{
    public Inventor.Application App { get; }
    public StandardAddInServer Server { get; } = new();
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "galnonia-tests", Guid.NewGuid().ToString("N"));

    public Host(params string[] skeletonRows)
    {
        App = Ui.Run(() =>
        {
            var app = new Inventor.Application();
            if (skeletonRows.Length > 0)
            {
                Directory.CreateDirectory(Folder);
                string skeleton = Path.Combine(Folder, "frame.txt");
                File.WriteAllLines(skeleton, skeletonRows);
                FrameHost.Program.OpenSkeleton(app, skeleton, Folder);
            }
            Server.Activate(new ApplicationAddInSite(app), true);
            return app;
        });
    }

    public MainWindow Window => App.MainWindow;

    /// <summary>Clicks a ribbon button; returns the dialogs that it showed, answered in turn.</summary>
    public System.Collections.Generic.List<string> Click(string button, params Func<Form, bool>[] answers) =>
        Ui.Answering(() => Window.ClickButton(button), answers);

    /// <summary>Enters a licence key through the License command, as a user does.</summary>
    public void Activate()
    {
        Click("License", form =>
        {
            if (form is not ActivateLicenseForm)
                return false;
            Ui.Controls(form).OfType<TextBox>().First().Text = "TEST-KEY-0001";
            Ui.Find<Button>(form, "Activate").PerformClick();
            return true;
        });
    }

    public void Dispose()
    {
        Ui.Run(() =>
        {
            Server.Deactivate();
            foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList())
                if (form is not MainWindow && form.Visible)
                    form.Close();
            Window.Dispose();
        });
    }
}
