// Stand-in for the CAD host's application and documents (Autodesk.AutoCAD.ApplicationServices and
// .Core): the active document, Idle, system variables, modal and modeless WinForms windows and the
// queue of text sent for execution. Not the host: the example program plays the host's part.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>The host's console: where prompts read their answers and messages go (stand-in only).</summary>
    public static class HostIO
    {
        public static TextReader In { get; set; } = Console.In;
        public static TextWriter Out { get; set; } = Console.Out;
    }

    public class DocumentLock : IDisposable
    {
        public void Dispose() { }
    }

    public sealed class Document
    {
        public Database Database { get; }
        public Editor Editor { get; }
        public string Name { get; set; } = "Drawing1.dwg";
        /// <summary>Text queued by SendStringToExecute, run by the host after the current command (stand-in only).</summary>
        public Queue<string> PendingInput { get; } = new Queue<string>();

        public Document(Database db)
        {
            Database = db;
            Editor = new Editor(this);
        }

        public DocumentLock LockDocument() => new DocumentLock();
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) => PendingInput.Enqueue(command);
    }

    public sealed class DocumentCollection
    {
        Document _active;
        public Document MdiActiveDocument
        {
            get => _active;
            set { _active = value; HostApplicationServices.WorkingDatabase = value?.Database; }
        }
    }

    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);
        public static DialogResult ShowModalDialog(Form form) => Core.Application.ShowModalDialog(form);
        public static void ShowModelessDialog(Form form) => Core.Application.ShowModelessDialog(form);
        public static IWin32Window MainWindow => null;
        /// <summary>The host's options (a COM object in the host, reached by late binding): Files.SupportPath.</summary>
        public static object Preferences { get; } = new HostPreferences();
    }

    /// <summary>The options Application.Preferences gives (stand-in only): Files.SupportPath, the folders FindFile searches, ';' between them.</summary>
    public sealed class HostPreferences
    {
        public sealed class FilesPreferences
        {
            public string SupportPath { get; set; } = Path.Combine(Path.GetDirectoryName(typeof(HostPreferences).Assembly.Location), "Support");
        }
        public FilesPreferences Files { get; } = new FilesPreferences();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        static readonly Dictionary<string, object> _vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            { "ACAD", "" }, { "BACKGROUNDPLOT", 2 }, { "DIMSCALE", 1.0 }, { "FILEDIA", 1 }, { "CMDECHO", 1 }, { "OSMODE", 0 },
        };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static event EventHandler Idle;

        /// <summary>Raises Idle once, as the host does when it has nothing to do (stand-in only).</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        public static object GetSystemVariable(string name) => _vars.TryGetValue(name, out var v) ? v : null;
        public static void SetSystemVariable(string name, object value) { _vars[name] = value; }
        public static DialogResult ShowModalDialog(Form form) { HostButtonOrder(form, form); return form.ShowDialog(); }

        // The host (Windows) sets a button's DialogResult on the form before the button's Click
        // handlers and ends the dialog after them, so a handler keeps the form open by setting
        // DialogResult = None (the add-in checks input that way). Mono ends the dialog before the
        // handlers run; the buttons of a modal dialog get the host's order here (Mono's members).
        static void HostButtonOrder(Control parent, Form form)
        {
            const System.Reflection.BindingFlags f = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static;
            object key = typeof(Control).GetField("ClickEvent", f)?.GetValue(null);
            var result = typeof(Form).GetField("dialog_result", f);
            var events = typeof(System.ComponentModel.Component).GetProperty("Events", f);
            if (key == null || result == null || events == null) return;
            foreach (Control c in parent.Controls)
            {
                HostButtonOrder(c, form);
                if (!(c is Button b) || b.DialogResult == DialogResult.None) continue;
                DialogResult r = b.DialogResult;
                b.DialogResult = DialogResult.None;
                var list = (System.ComponentModel.EventHandlerList)events.GetValue(b);
                Delegate handlers = list[key];
                list.RemoveHandler(key, handlers);
                b.Click += (s, e) => result.SetValue(form, r);
                list.AddHandler(key, handlers);
                b.Click += (s, e) =>
                {
                    DialogResult now = form.DialogResult;
                    if (now == DialogResult.None) return;
                    result.SetValue(form, DialogResult.None);
                    form.DialogResult = now;
                };
            }
        }
        public static void ShowModelessDialog(Form form) => form.Show();
    }
}
