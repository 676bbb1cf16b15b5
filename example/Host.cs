// The host's part (a stand-in for the CAD program's own loop): creates a document, loads the add-in,
// runs IExtensionApplication.Initialize, raises Idle, then runs typed commands; the lines after a
// command answer its prompts, and text the add-in queues with SendStringToExecute runs next.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TorleroHost
{
    public class Host
    {
        readonly Dictionary<string, MethodInfo> _commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> _aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();
        public Document Document { get; private set; }
        public Database Database => Document.Database;
        public Assembly AddIn { get; private set; }
        public IReadOnlyDictionary<string, string> Aliases => _aliases;

        /// <summary>Creates the document (from a drawing file when given) and makes it the active one.</summary>
        public Host(string drawing = null)
        {
            var db = new Database(true, false);
            if (drawing != null) db.ReadDwgFile(drawing, FileOpenMode.OpenForReadAndAllShare, true, "");
            Document = new Document(db) { Name = drawing == null ? "Drawing1.dwg" : Path.GetFileName(drawing) };
            CoreApp.DocumentManager.MdiActiveDocument = Document;
        }

        /// <summary>Loads the add-in, registers its commands, runs Initialize and lets the queued start run.</summary>
        public void Load(string dllPath)
        {
            Register(Assembly.LoadFrom(dllPath));
            foreach (var t in AddIn.GetTypes().Where(x => typeof(IExtensionApplication).IsAssignableFrom(x) && !x.IsAbstract))
                ((IExtensionApplication)Activator.CreateInstance(t)).Initialize();
            Idle();
        }

        /// <summary>Registers the [CommandMethod]s of an add-in already loaded (a second document's host).</summary>
        public void Register(Assembly addIn)
        {
            AddIn = addIn;
            foreach (var t in AddIn.GetTypes())
                foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                    foreach (CommandMethodAttribute a in m.GetCustomAttributes(typeof(CommandMethodAttribute), false))
                        _commands[a.GlobalName] = m;
        }

        /// <summary>Raises Idle, then runs what the add-in queued.</summary>
        public void Idle()
        {
            CoreApp.RaiseIdle();
            RunPending();
        }

        /// <summary>Runs one typed line: a command name or an alias the add-in defined.</summary>
        public bool Run(string line)
        {
            string name = line.Trim().TrimStart('\x03').Trim();
            if (name.StartsWith("_.")) name = name.Substring(2);
            else if (name.StartsWith("_")) name = name.Substring(1);
            if (name.Length == 0 || name.Equals("ESC", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.StartsWith("(load", StringComparison.OrdinalIgnoreCase)) { LoadLisp(name); return true; }
            if (_aliases.TryGetValue(name, out var target)) name = target;
            if (!_commands.TryGetValue(name, out var m))
            {
                HostIO.Out.WriteLine("\n未知命令\"" + name + "\"。");
                return false;
            }
            HostIO.Out.WriteLine("\n命令: " + name);
            object target2 = null;
            if (!m.IsStatic && !_instances.TryGetValue(m.DeclaringType, out target2))
                _instances[m.DeclaringType] = target2 = Activator.CreateInstance(m.DeclaringType);
            try { m.Invoke(target2, null); }
            catch (TargetInvocationException ex) { HostIO.Out.WriteLine("\n命令出错: " + ex.InnerException); }
            HostIO.Out.Flush();
            Idle();
            return true;
        }

        void RunPending()
        {
            while (Document.PendingInput.Count > 0)
            {
                string text = Document.PendingInput.Dequeue();
                foreach (var part in Regex.Split(text, @"(?<=\))\s+|\s+(?=\()").Where(p => p.Trim().Length > 0))
                    Run(part.Trim().StartsWith("(") ? part.Trim() : part.Trim().Split(' ')[0]);
            }
        }

        /// <summary>A queued (load "file.lsp"): registers the (defun c:ALIAS () (command "CMD")) aliases it defines.</summary>
        void LoadLisp(string expr)
        {
            var m = Regex.Match(expr, "\\(load\\s+\"(.+?)\"", RegexOptions.IgnoreCase);
            if (!m.Success) return;
            string path = m.Groups[1].Value.Replace("\\\\", "\\").Replace('\\', '/');
            if (!File.Exists(path)) { HostIO.Out.WriteLine("\n无法加载 " + path); return; }
            foreach (Match d in Regex.Matches(File.ReadAllText(path), "\\(defun\\s+c:([^\\s(]+)\\s*\\(\\s*\\)\\s*\\(command\\s+\"([^\"]+)\"", RegexOptions.IgnoreCase))
                _aliases[d.Groups[1].Value] = d.Groups[2].Value.TrimStart('_', '.');
        }

        /// <summary>Reads command lines until the input ends; each command reads its own answers from the same input.</summary>
        public void RunInput()
        {
            string line;
            while ((line = HostIO.In.ReadLine()) != null)
                if (line.Trim().Length > 0) Run(line);
        }
    }

    /// <summary>
    /// Standard input as the host's command line: lines are read on a thread of their own while the
    /// host's thread keeps open windows answering (a palette stays usable between prompts), and text
    /// a window sends with SendStringToExecute meanwhile comes next, as if typed.
    /// </summary>
    class CommandLineReader : TextReader
    {
        readonly System.Collections.Concurrent.BlockingCollection<string> _lines = new System.Collections.Concurrent.BlockingCollection<string>();

        public CommandLineReader(TextReader src)
        {
            new System.Threading.Thread(() => { string l; while ((l = src.ReadLine()) != null) _lines.Add(l); _lines.CompleteAdding(); }) { IsBackground = true }.Start();
        }

        public override string ReadLine()
        {
            string line;
            while (!_lines.TryTake(out line, 20))
            {
                if (_lines.IsCompleted) return null;
                if (System.Windows.Forms.Application.OpenForms.Count == 0) continue;
                System.Windows.Forms.Application.DoEvents();
                var pending = CoreApp.DocumentManager.MdiActiveDocument?.PendingInput;
                if (pending != null && pending.Count > 0) return pending.Dequeue();
            }
            return line;
        }
    }

    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            string input = null, output = null;
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "-i") input = args[++i];
                else if (args[i] == "-o") output = args[++i];
            }
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            HostIO.In = new CommandLineReader(new StreamReader(Console.OpenStandardInput(), System.Text.Encoding.UTF8));
            var host = new Host(input);
            host.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TORLERO.dll"));
            host.RunInput();
            if (output != null) host.Database.SaveAs(output, DwgVersion.Current);
            return 0;
        }
    }
}
