/*
 * Collects a resize request in a Windows Forms dialog and hands it back through public flags and
 * read-only properties, without touching the drawing itself. The request is either target total
 * width and height or plus/minus increments, plus a split mode. The constructor builds the
 * controls and then fills them from saved LXSettings values; a later SetDefaults call overwrites
 * the text boxes with the current size. Button clicks only raise flags, except Modify, which also
 * validates, stores the choices in LXSettings, saves them and closes the form.
 */
using Acad = Autodesk.AutoCAD.ApplicationServices.Application;
using System.Windows.Forms;
using System.Drawing;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Color = System.Drawing.Color;

namespace TORLERO
{
    public class YjggForm : Form
    {
        private TextBox _txtWidth, _txtHeight;
        private Label _lblW, _lblH;
        private RadioButton _rbAbsCtrl, _rbRelCtrl;
        private RadioButton _rbAbs, _rbRound;
        private Button _btnAddVLine, _btnAddHLine, _btnModify, _btnClose;
        
        /// <summary>
        /// Current size supplied by SetDefaults. It stays zero until that call, so absolute mode
        /// with no saved width first shows "0.00".
        /// </summary>
        private double _curW, _curH;
        /// <summary>
        /// Filled only by the Modify click. They hold totals in absolute mode and increments in
        /// relative mode.
        /// </summary>
        private double _submitW, _submitH;
        private bool _submitRelative;
        private int _submitRound;
        
        /// <summary>
        /// Set by button clicks, and nothing in this class ever clears them.
        /// </summary>
        public bool AddVLineRequested = false;
        public bool AddHLineRequested = false;
        public bool ModifyRequested = false;
        /// <summary>
        /// Set by FormClosed, so it becomes true however the form closes: the Close button, Modify
        /// or the title bar.
        /// </summary>
        public bool IsClosed = false;
        
        public bool RelativeMode => _submitRelative;
        public double TotalWidth => _submitW;
        public double TotalHeight => _submitH;
        public int RoundMode => _submitRound;

        public YjggForm()
        {
            // Keeps the fixed pixel coordinates used in InitUI exactly as written instead of
            // rescaling them for font or DPI.
            AutoScaleMode = AutoScaleMode.None;
            InitUI();
            // Must follow InitUI, because it writes to controls that InitUI creates.
            RestoreSettings();
            FormClosed += (s, e) => IsClosed = true;
            Win32.EnableAutoScroll(this);
            Win32.ClampFormToCadWindow(this);
        }

        /// <summary>
        /// Replaces whatever RestoreSettings put in the text boxes. In absolute mode a width of 600
        /// shows as "600.00"; in relative mode both boxes reset to "0".
        /// </summary>
        public void SetDefaults(double width, double height)
        {
            _curW = width;
            _curH = height;
            UpdateCtrlMode();
        }

        private void UpdateCtrlMode()
        {
            if (_rbRelCtrl.Checked)
            {
                _lblW.Text = "宽度增量 (±mm):";
                _lblH.Text = "高度增量 (±mm):";
                // Relative inputs start at zero increments, so submitting them untouched asks for
                // no change.
                _txtWidth.Text = "0";
                _txtHeight.Text = "0";
            }
            else
            {
                _lblW.Text = "总宽 (mm):";
                _lblH.Text = "总高 (mm):";
                _txtWidth.Text = _curW.ToString("F2");
                _txtHeight.Text = _curH.ToString("F2");
            }
        }

        private void RestoreSettings()
        {
            bool relMode = LXSettings.YjggRelativeMode;
            // Setting Checked can fire CheckedChanged and run UpdateCtrlMode. The explicit label
            // and text assignments below overwrite whatever that handler wrote, so the result does
            // not depend on event order.
            _rbRelCtrl.Checked = relMode;
            _rbAbsCtrl.Checked = !relMode;
            _rbRound.Checked = LXSettings.YjggRoundMode == 1;
            if (relMode)
            {
                _lblW.Text = "宽度增量 (±mm):";
                _lblH.Text = "高度增量 (±mm):";
                // YjggLastWidth holds whatever was last submitted. That is an increment when
                // relative mode was saved with it, since both are stored together on Modify.
                _txtWidth.Text = LXSettings.YjggLastWidth.ToString("F2");
                _txtHeight.Text = LXSettings.YjggLastHeight.ToString("F2");
            }
            else
            {
                _lblW.Text = "总宽 (mm):";
                _lblH.Text = "总高 (mm):";
                // A saved value of zero or less falls back to _curW, which is still 0 while the
                // constructor runs.
                _txtWidth.Text = LXSettings.YjggLastWidth > 0 ? LXSettings.YjggLastWidth.ToString("F2") : _curW.ToString("F2");
                _txtHeight.Text = LXSettings.YjggLastHeight > 0 ? LXSettings.YjggLastHeight.ToString("F2") : _curH.ToString("F2");
            }
        }

        private void InitUI()
        {
            this.Text = "LX_YJGG - 一键拉伸改柜";
            this.Size = new Size(430, 380);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            
            Font f = new Font("Microsoft YaHei UI", 9f);
            Font fInput = new Font("Microsoft YaHei UI", 9.5f);
            // Running top edge of the next row. Each group box is 76 tall plus a 10 gap, giving
            // the 86 step.
            int y = 16;

            GroupBox grpCtrl = new GroupBox
            {
                Text = "控制方式",
                Location = new Point(20, y),
                Size = new Size(370, 76),
                Font = f
            };
            _rbAbsCtrl = new RadioButton { Text = "绝对尺寸（目标总宽/总高）", Location = new Point(15, 20), Size = new Size(340, 22), Font = f, Checked = true };
            _rbRelCtrl = new RadioButton { Text = "相对加减（在原尺寸上 +/−）", Location = new Point(15, 44), Size = new Size(340, 22), Font = f };
            // Each handler acts only when its own button becomes checked, so a mode switch runs
            // UpdateCtrlMode once, not once for the uncheck and again for the check.
            _rbAbsCtrl.CheckedChanged += (s, e) => { if (_rbAbsCtrl.Checked) UpdateCtrlMode(); };
            _rbRelCtrl.CheckedChanged += (s, e) => { if (_rbRelCtrl.Checked) UpdateCtrlMode(); };
            grpCtrl.Controls.Add(_rbAbsCtrl);
            grpCtrl.Controls.Add(_rbRelCtrl);
            Controls.Add(grpCtrl);
            y += 86;

            _lblW = new Label { Text = "总宽 (mm):", Location = new Point(20, y), Size = new Size(120, 24), Font = f };
            Controls.Add(_lblW);
            _txtWidth = new TextBox { Location = new Point(140, y), Size = new Size(140, 26), Font = fInput };
            Controls.Add(_txtWidth);
            y += 34;

            _lblH = new Label { Text = "总高 (mm):", Location = new Point(20, y), Size = new Size(120, 24), Font = f };
            Controls.Add(_lblH);
            _txtHeight = new TextBox { Location = new Point(140, y), Size = new Size(140, 26), Font = fInput };
            Controls.Add(_txtHeight);
            y += 40;

            GroupBox grp = new GroupBox
            {
                Text = "均分方式",
                Location = new Point(20, y),
                Size = new Size(370, 76),
                Font = f
            };
            _rbAbs = new RadioButton { Text = "绝对均分（允许小数）", Location = new Point(15, 20), Size = new Size(340, 22), Font = f, Checked = true };
            _rbRound = new RadioButton { Text = "去整均分（向下取整，余量归最后）", Location = new Point(15, 44), Size = new Size(340, 22), Font = f };
            grp.Controls.Add(_rbAbs);
            grp.Controls.Add(_rbRound);
            Controls.Add(grp);
            y += 86;

            // Toolbar for Lines
            _btnAddVLine = new Button { Text = "添加竖线拉伸线", Location = new Point(20, y), Size = new Size(170, 36), Font = new Font("Microsoft YaHei UI", 9.5f) };
            _btnAddHLine = new Button { Text = "添加横线拉伸线", Location = new Point(200, y), Size = new Size(170, 36), Font = new Font("Microsoft YaHei UI", 9.5f) };
            Controls.Add(_btnAddVLine);
            Controls.Add(_btnAddHLine);
            y += 42;
            
            _btnModify = new Button { Text = "修改", Location = new Point(20, y), Size = new Size(90, 36), Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold) };
            _btnClose = new Button { Text = "关闭", Location = new Point(125, y), Size = new Size(90, 36), Font = new Font("Microsoft YaHei UI", 9.5f) };
            Controls.Add(_btnModify);
            Controls.Add(_btnClose);
            y += 42;

            Label lblHint = new Label { Text = "请先添加拉伸线！！！", Location = new Point(20, y), Size = new Size(370, 24), Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold), ForeColor = Color.Red, TextAlign = ContentAlignment.MiddleCenter };
            Controls.Add(lblHint);
            // Events
            _btnAddVLine.Click += (s, e) => { AddVLineRequested = true; };
            _btnAddHLine.Click += (s, e) => { AddHLineRequested = true; };

            _btnModify.Click += (s, e) =>
            {
                // A failed parse leaves the value at 0. In relative mode that means no change. In
                // absolute mode the click is refused with a message and the form stays open.
                bool okW = double.TryParse(_txtWidth.Text, out _submitW);
                bool okH = double.TryParse(_txtHeight.Text, out _submitH);
                if (_rbAbsCtrl.Checked && !(okW && okH))
                {
                    MessageBox.Show("请输入有效的总宽和总高", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Reached only when parsing succeeded or relative mode is on. A refused click has
                // already overwritten _submitW and _submitH through TryParse, but it leaves the
                // flags and settings unchanged.
                _submitRelative = _rbRelCtrl.Checked;
                // 1 for the rounded split option and 0 for the decimal split.
                _submitRound = _rbRound.Checked ? 1 : 0;
                LXSettings.YjggRelativeMode = _submitRelative;
                LXSettings.YjggRoundMode = _submitRound;
                LXSettings.YjggLastWidth = _submitW;
                LXSettings.YjggLastHeight = _submitH;
                // Saved before closing so that the next form's RestoreSettings reads these values.
                LXSettings.SaveConfig();
                ModifyRequested = true;
                this.Close();
            };

            // Closes without setting ModifyRequested; IsClosed still becomes true through
            // FormClosed.
            _btnClose.Click += (s, e) => this.Close();
        }
    }
}
