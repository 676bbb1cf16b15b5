// Drives the add-in the way the example host does: one host (document) per run, typed command lines
// and prompt answers as input, the host's output captured. Each run begins behind the licence check
// in the signed-in state that a successful login leaves (token and expiry, as ShowLoginDialog sets them).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using TorleroHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TORLERO.Tests
{
    public static class AddIn
    {
        public static readonly string Dir = Path.GetDirectoryName(typeof(CabinetBuilder).Assembly.Location);
        static bool _loaded;

        /// <summary>Sets the state a successful login leaves.</summary>
        public static void SignIn()
        {
            const BindingFlags f = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
            var cb = typeof(CabinetBuilder);
            cb.GetField("_authToken", f).SetValue(null, "test");
            cb.GetField("_authUsername", f).SetValue(null, "test");
            cb.GetField("_authTokenExpire", f).SetValue(null, DateTime.Now.AddHours(72.0));
            cb.GetField("_lastSyncCheck", f).SetValue(null, DateTime.Now.AddHours(72.0));
        }

        /// <summary>Runs the lines (commands and their answers) on a new document; returns the host and what it printed.</summary>
        public static (Host host, string output) Run(Action<Database> draw, params string[] lines)
        {
            var output = new StringWriter();
            HostIO.In = new StringReader(string.Join("\n", lines) + "\n");
            HostIO.Out = output;
            var host = new Host();
            if (draw != null)
                using (var tr = host.Database.TransactionManager.StartTransaction())
                {
                    draw(host.Database);
                    tr.Commit();
                }
            SignIn();
            if (!_loaded) { host.Load(typeof(CabinetBuilder).Assembly.Location); _loaded = true; }
            else host.Register(typeof(CabinetBuilder).Assembly);
            host.RunInput();
            return (host, output.ToString());
        }

        /// <summary>A closed rectangular polyline.</summary>
        public static Polyline Rect(double x1, double y1, double x2, double y2)
        {
            var pl = new Polyline();
            var pts = new[] { new Point2d(x1, y1), new Point2d(x2, y1), new Point2d(x2, y2), new Point2d(x1, y2) };
            for (int i = 0; i < 4; i++) pl.AddVertexAt(i, pts[i], 0, 0, 0);
            pl.Closed = true;
            return pl;
        }

        public static Line L(double x1, double y1, double x2, double y2) => new Line(new Point3d(x1, y1, 0), new Point3d(x2, y2, 0));

        /// <summary>An entity's extents as (minX, minY, maxX, maxY).</summary>
        public static (double, double, double, double) Box(Entity e) =>
            (e.GeometricExtents.MinPoint.X, e.GeometricExtents.MinPoint.Y, e.GeometricExtents.MaxPoint.X, e.GeometricExtents.MaxPoint.Y);

        /// <summary>Adds entities to model space.</summary>
        public static void Add(Database db, params Entity[] ents)
        {
            var ms = (BlockTableRecord)db.TransactionManager.TopTransaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            foreach (var e in ents) ms.AppendEntity(e);
        }

        /// <summary>The live entities of model space.</summary>
        public static List<Entity> Entities(Database db) =>
            ((BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(db).GetObject(OpenMode.ForRead)).Cast<ObjectId>().Select(id => (Entity)id.GetObject(OpenMode.ForRead)).ToList();

        /// <summary>Answers the first window of type T that opens: a timer finds it among the open forms and runs the action.</summary>
        public static void WhenShown<T>(Action<T> act) where T : Form
        {
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var f = System.Windows.Forms.Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible);
                if (f == null) return;
                timer.Stop(); timer.Dispose();
                act(f);
            };
            timer.Start();
        }
    }
}
