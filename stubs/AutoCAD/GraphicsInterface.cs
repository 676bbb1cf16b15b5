// Stand-in for the CAD host's transient graphics (Autodesk.AutoCAD.GraphicsInterface): the manager
// keeps the transients it is given; nothing is drawn.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public abstract class Drawable : System.IDisposable
    {
        public virtual void Dispose() { }
    }

    public enum TransientDrawingMode { DirectShortTerm = 0, Highlight = 1, DirectTopmost = 2, Main = 3, Contrast = 4 }

    public class TransientManager
    {
        public static TransientManager CurrentTransientManager { get; } = new TransientManager();
        /// <summary>The transients now shown (stand-in only).</summary>
        public List<Drawable> Transients { get; } = new List<Drawable>();

        public bool AddTransient(Drawable d, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers)
        {
            if (d == null) return false;
            Transients.Add(d);
            return true;
        }

        public bool EraseTransient(Drawable d, IntegerCollection viewportNumbers) => Transients.Remove(d);
    }
}
