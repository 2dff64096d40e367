/*
 * Tests that load the add-in into a test Host and check the ribbon it builds, the licence check
 * before gated commands, the About dialog, and which dialog each command opens. Host.Click returns
 * the texts shown during a click, and an optional callback answers the form it opens. Ui.Run runs
 * work on the UI thread. Tests that depend on licence state call ResetLicence first, so that a key
 * stored by an earlier test cannot let a gated command through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GalnoNia.Licensing;
using GalnoNia.UI;
using GalnoNia.Updates;
using Inventor;
using Microsoft.Win32;
using Xunit;

namespace GalnoNia.Tests;

public class AddInTests
{
    /// <summary>The dialog commands with the form each opens.</summary>
    public static readonly (string Button, Type Form)[] DialogCommands =
    {
        ("Create Beam", typeof(CreateBeamForm)), ("Delete Beam", typeof(DeleteBeamForm)),
        ("Face cut", typeof(FaceCutForm)), ("Miter cut", typeof(MiterCutForm)), ("Cope cut", typeof(CopeCutForm)),
        ("Contour cut", typeof(ContourCutForm)), ("Remove cut", typeof(RemoveCutForm)),
        ("Endplate", typeof(EndplateForm)), ("Miterplate", typeof(MiterplateForm)), ("Baseplate", typeof(BaseplateForm)),
        ("Rib", typeof(RibForm)), ("Gusset", typeof(GussetForm)),
        ("Custom Connection", typeof(CustomConnectionForm)), ("Learn Custom Connection", typeof(LearnCustomConnectionForm)),
        ("Angular connection", typeof(AngularConnectionForm)), ("Bolting", typeof(BoltingForm)),
        ("Delete connection", typeof(DeleteConnectionForm)),
    };

    /// <summary>
    /// Both steps are needed: clearing only the registry would leave the static session flag set by
    /// an earlier test in the same process. The false argument keeps DeleteSubKeyTree from throwing
    /// when no key is stored.
    /// </summary>
    private static void ResetLicence()
    {
        Registry.CurrentUser.DeleteSubKeyTree(LicenseSettings.RegistryPath, false);
        // The field is looked up by name, so renaming it in LicenseGate makes GetField return null
        // and this line throws.
        typeof(LicenseGate).GetField("_validThisSession", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
    }

    [Fact]
    public void LoadShowsTheTabAndUnloadDetachesTheHandlers()
    {
        using var host = new Host();
        RibbonTab tab = host.App.UserInterfaceManager.Ribbons["Assembly"].RibbonTabs.Cast<RibbonTab>()
            .Single(t => t.DisplayName == "ValneRo Frames");
        Assert.True(tab.Visible);
        var panels = tab.RibbonPanels.Cast<RibbonPanel>().ToDictionary(p => p.DisplayName);
        // Keys are compared as a sequence, so this checks the order of the panels as well as their
        // names.
        Assert.Equal(new[] { "Beams", "Cuts", "Connections", "Stairs", "Export", "Import", "Tools", "Utility", "Settings" },
            panels.Keys);

        // Controls are joined with "|" and the definitions inside one control with "/", so a split
        // button reads as "Endplate/Miterplate/Baseplate". Line breaks in two-line captions become
        // spaces.
        string Names(string panel) => string.Join("|", panels[panel].CommandControls.Cast<CommandControl>()
            .Select(c => string.Join("/", c.Definitions.Select(d => d.DisplayName.Replace(Environment.NewLine, " ")))));
        Assert.Equal("Create Beam|Delete Beam", Names("Beams"));
        Assert.Equal("Face cut|Miter cut|Cope cut|Contour cut|Remove cut", Names("Cuts"));
        Assert.Equal("Endplate/Miterplate/Baseplate|Rib|Gusset|Custom Connection/Learn Custom Connection|"
                     + "Angular connection|Bolting|Delete connection", Names("Connections"));
        Assert.Equal("License|About", Names("Settings"));
        // Inventor collections are 1-based, so i + 1 turns the positions 0 and 3 into the Endplate
        // and Custom Connection split buttons.
        Assert.All(new[] { 0, 3 }, i => Assert.True(panels["Connections"].CommandControls[i + 1].IsSplitButton));
        Assert.All(DialogCommands, c => Assert.NotNull(host.Window.FindButton(c.Button)));

        // After Deactivate, clicking About shows nothing, which proves the handlers were detached.
        Ui.Run(() => host.Server.Deactivate());
        Assert.Empty(host.Click("About"));

        // Loaded again, the definitions kept by the host run this load's commands.
        Ui.Run(() => new StandardAddInServer().Activate(new ApplicationAddInSite(host.App), false));
        // The first 22 characters are the message caption plus ": ".
        Assert.Equal("About ValneRo Frames: ", host.Click("About").Single().Substring(0, 22));
    }

    [Fact]
    public void GatedCommandsAskForAKeyAndLicenseStoresIt()
    {
        using var host = new Host(Frames.Portal);
        ResetLicence();

        // A gated command asks for a key first; cancelled, the command does not run.
        List<string> shown = host.Click("Create Beam");
        // Only the caption prefix, up to the first colon and its space, is compared, so the
        // licence dialog's text itself can change.
        Assert.Equal(new[] { "ValneRo Frames - License: " }, shown.Select(s => s.Substring(0, s.IndexOf(':') + 2)));
        Assert.Empty(Ui.Open<CreateBeamForm>());

        // License is not gated: its dialog refuses an empty key, and Cancel shows nothing more.
        string status = null;
        shown = host.Click("License", form =>
        {
            Ui.Find<Button>(form, "Activate").PerformClick();
            status = Ui.Message(form);
            form.Close();
            return true;
        });
        Assert.Contains("Enter a license key.", status);
        // The empty-key warning stays inside the form, where Ui.Message reads it, so the dialog is
        // the only text reported.
        Assert.Single(shown);
        Assert.Null(LicenseSettings.ReadStoredKey());

        // A key that validates (the server can't be reached, which the client counts as valid) is stored.
        shown = host.Click("License", form =>
        {
            // The surrounding spaces are trimmed before storing, as the check at the end of this
            // step expects.
            Ui.Controls(form).OfType<TextBox>().First().Text = " KEY-123456 ";
            Ui.Find<Button>(form, "Activate").PerformClick();
            return true;
        });
        Assert.Equal("ValneRo Frames: ValneRo Frames is activated.", shown.Last());
        Assert.Equal("KEY-123456", LicenseSettings.ReadStoredKey());

        Assert.Empty(host.Click("Create Beam"));
        Assert.Single(Ui.Open<CreateBeamForm>());
    }

    [Fact]
    public void AboutShowsVersionHostAndLicence()
    {
        using var host = new Host();
        ResetLicence();
        string text = null;
        host.Click("About", form =>
        {
            // The label texts are joined so that Contains can search all of them at once.
            text = string.Join("\n", Ui.Controls(form).OfType<Label>().Select(l => l.Text));
            form.Close();
            return true;
        });
        Assert.Contains("Version " + UpdateService.CurrentVersion(), text);
        Assert.Contains("Running on: " + host.App.SoftwareVersion.DisplayName, text);
        Assert.Contains("License: not activated", text);
    }

    [Fact]
    public void DialogCommandsOpenOverTheMainWindowOnlyWithAnAssembly()
    {
        using (var empty = new Host())
        {
            empty.Activate();
            foreach (var (button, _) in DialogCommands)
            {
                // For example, "Miter cut" expects "Open an assembly (.iam) to use Miter cut.".
                string caption = button == "Create Beam" ? "create beams" : "use " + button;
                Assert.Equal(new[] { "Open an assembly (.iam) to " + caption + "." },
                    empty.Click(button).Select(s => s.Substring(s.IndexOf(": ") + 2)));
            }
        }

        using var host = new Host(Frames.Portal);
        host.Activate();
        foreach (var (button, formType) in DialogCommands)
        {
            Assert.Empty(host.Click(button));
            // Single fails on zero or two instances, so each form must be closed before the next
            // command runs.
            Form form = Ui.Run(() => System.Windows.Forms.Application.OpenForms.Cast<Form>().Single(f => f.GetType() == formType));
            Assert.True(Ui.Run(() => form.Visible));
            Ui.Run(form.Close);
        }
    }
}
