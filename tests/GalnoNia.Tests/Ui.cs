using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace GalnoNia.Tests;

/// <summary>
/// One UI thread that owns every form, as the host's UI thread does; modal dialogs that a test
/// reaches are answered from a timer on that thread.
/// </summary>
internal static class Ui
{
    private static readonly Form Anchor;
    private static readonly Queue<Func<Form, bool>> Answers = new();
    private static readonly HashSet<Form> Known = new();
    private static readonly List<string> SeenDialogs = new();

    static Ui()
    {
        using var ready = new ManualResetEventSlim();
        Form anchor = null;
        Exception failure = null;
        var thread = new Thread(() =>
        {
            try { anchor = new Form { ShowInTaskbar = false }; }
            catch (Exception ex) { failure = ex; ready.Set(); return; }
            _ = anchor.Handle;
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, _) => AnswerDialogs();
            timer.Start();
            ready.Set();
            System.Windows.Forms.Application.Run();
        }) { IsBackground = true, Name = "UI" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        Anchor = anchor ?? throw new InvalidOperationException("No display for the forms: " + failure?.Message, failure);
    }

    /// <summary>Runs body on the UI thread and rethrows what it throws.</summary>
    public static T Run<T>(Func<T> body)
    {
        T result = default;
        Exception error = null;
        Anchor.Invoke(new Action(() =>
        {
            try { result = body(); }
            catch (Exception ex) { error = ex; }
        }));
        if (error != null)
            ExceptionDispatchInfo.Capture(error).Throw();
        return result;
    }

    public static void Run(Action body) => Run(() => { body(); return 0; });

    /// <summary>
    /// Runs action on the UI thread; each modal dialog shown meanwhile is handed to the next answer,
    /// which returns true once it is done with it. A dialog with no answer left is cancelled.
    /// Returns each dialog seen as "title: message".
    /// </summary>
    public static List<string> Answering(Action action, params Func<Form, bool>[] answers)
    {
        return Run(() =>
        {
            Known.Clear();
            foreach (Form form in System.Windows.Forms.Application.OpenForms)
                Known.Add(form);
            SeenDialogs.Clear();
            Answers.Clear();
            foreach (var answer in answers)
                Answers.Enqueue(answer);
            action();
            var seen = SeenDialogs.ToList();
            Answers.Clear();
            return seen;
        });
    }

    /// <summary>The forms of type T that are open now.</summary>
    public static List<T> Open<T>() where T : Form =>
        Run(() => System.Windows.Forms.Application.OpenForms.OfType<T>().ToList());

    /// <summary>The message of a MessageBox (its text is drawn, not held in a label), or the form's labels.</summary>
    public static string Message(Form form)
    {
        var field = form.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
            .FirstOrDefault(f => f.FieldType == typeof(string) && f.Name.Contains("text"));
        if (field?.GetValue(form) is string text)
            return text;
        return string.Join(" ", Controls(form).OfType<Label>().Select(l => l.Text));
    }

    /// <summary>Every control in the form, depth first.</summary>
    public static IEnumerable<Control> Controls(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (Control inner in Controls(child))
                yield return inner;
        }
    }

    public static T Find<T>(Control root, string text) where T : Control =>
        Controls(root).OfType<T>().First(c => c.Text.Replace("&", "") == text);

    private static void AnswerDialogs()
    {
        Form dialog = System.Windows.Forms.Application.OpenForms.Cast<Form>()
            .LastOrDefault(f => f.Modal && f.Visible);
        if (dialog == null)
            return;

        if (Known.Add(dialog))
            SeenDialogs.Add(dialog.Text + ": " + Message(dialog));

        if (Answers.Count == 0)
        {
            dialog.DialogResult = DialogResult.Cancel;
            dialog.Close();
            return;
        }

        if (Answers.Peek()(dialog))
            Answers.Dequeue();
    }
}
