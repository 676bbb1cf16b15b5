// Stand-in for the CAD host's palette window (Autodesk.AutoCAD.Windows.PaletteSet): shows its
// control in a plain WinForms window. Not the host: only what TORLERO calls.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum DockSides { None = 0, Left = 0x1000, Right = 0x2000, Top = 0x4000, Bottom = 0x8000 }

    [Flags]
    public enum PaletteSetStyles { ShowPropertiesMenu = 0x10, ShowAutoHideButton = 0x2, ShowCloseButton = 0x8, NameEditable = 0x20, Snappable = 0x40 }

    public class PaletteSet
    {
        readonly Form _form = new Form();
        public PaletteSet(string name)
        {
            Name = name; _form.Text = name; _form.StartPosition = FormStartPosition.Manual;
            // Closing a palette hides it, as the host does; the next Visible = true shows it again.
            _form.FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; _form.Hide(); } };
        }
        public string Name { get; set; }
        public PaletteSetStyles Style { get; set; }
        public DockSides DockEnabled { get; set; }
        public DockSides Dock { get; set; }
        public Size MinimumSize { get => _form.MinimumSize; set => _form.MinimumSize = value; }
        public Size Size { get => _form.Size; set => _form.Size = value; }
        /// <summary>The window that shows the palette (stand-in only).</summary>
        public Form Window => _form;

        public void Add(string name, Control control)
        {
            control.Dock = DockStyle.Fill;
            _form.Text = name;
            _form.Controls.Add(control);
        }

        public bool Visible
        {
            get => _form.Visible;
            set { if (value) _form.Show(); else _form.Hide(); }
        }
    }
}
