// Stand-in for the Bunifu.Framework.UI control library, which no package registry here serves.
// It holds only the members that FrmStart uses, and draws them for real with GDI+.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Bunifu.Framework.UI
{
    /// <summary>Rounds the corners of its target control.</summary>
    public class BunifuElipse : Component
    {
        private Control target;
        public BunifuElipse(IContainer container) { container.Add(this); }
        public int ElipseRadius { get; set; } = 7;
        public Control TargetControl
        {
            get { return target; }
            set
            {
                if (target != null) target.SizeChanged -= Apply;
                target = value;
                if (target != null) { target.SizeChanged += Apply; Apply(target, EventArgs.Empty); }
            }
        }
        private void Apply(object sender, EventArgs e)
        {
            using (GraphicsPath path = new GraphicsPath())
            {
                int d = Math.Max(1, Math.Min(ElipseRadius * 2, Math.Min(target.Width, target.Height)));
                path.AddArc(0, 0, d, d, 180, 90);
                path.AddArc(target.Width - d, 0, d, d, 270, 90);
                path.AddArc(target.Width - d, target.Height - d, d, d, 0, 90);
                path.AddArc(0, target.Height - d, d, d, 90, 90);
                path.CloseFigure();
                target.Region = new Region(path);
            }
        }
    }

    public class BunifuCustomLabel : Label { }

    /// <summary>A circular progress ring; when animated, the arc turns around the ring.</summary>
    public class BunifuCircleProgressbar : Control
    {
        private readonly Timer timer = new Timer();
        private int angle;
        public BunifuCircleProgressbar()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            timer.Tick += (s, e) => { angle = (angle + animationSpeed) % 360; Invalidate(); };
        }
        /// <summary>
        /// Setting animated does not start or stop the timer here; only a change of Visible does.
        /// So the ring turns only if animated is set before the control is shown, whereas Bunifu's
        /// bar starts animating when the property is set.
        /// </summary>
        public bool animated { get; set; }
        public int animationIterval { get { return timer.Interval; } set { timer.Interval = Math.Max(1, value); } }
        public int animationSpeed { get; set; } = 1;
        public bool LabelVisible { get; set; } = true;
        public int LineProgressThickness { get; set; } = 8;
        public int LineThickness { get; set; } = 10;
        public int MaxValue { get; set; } = 100;
        /// <summary>
        /// Setting Value does not invalidate here, so the ring shows the new value only at the next
        /// repaint from another cause. Bunifu's bar redraws as soon as Value is set.
        /// </summary>
        public int Value { get; set; }
        public Color ProgressBackColor { get; set; } = Color.LightGray;
        public Color ProgressColor { get; set; } = Color.SeaGreen;
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            timer.Enabled = animated && Visible;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            int inset = Math.Max(LineThickness, LineProgressThickness) / 2 + 1;
            Rectangle ring = new Rectangle(inset, inset, Width - 2 * inset, Height - 2 * inset);
            if (ring.Width <= 0 || ring.Height <= 0) return;
            using (Pen back = new Pen(ProgressBackColor, LineThickness))
            using (Pen front = new Pen(ProgressColor, LineProgressThickness))
            {
                e.Graphics.DrawEllipse(back, ring);
                float sweep = 360f * Math.Max(0, Math.Min(Value, MaxValue)) / Math.Max(1, MaxValue);
                if (sweep > 0) e.Graphics.DrawArc(front, ring, angle - 90, sweep);
            }
            if (LabelVisible) TextRenderer.DrawText(e.Graphics, Value.ToString(), Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>A horizontal or vertical line through the middle of the control.</summary>
    public class BunifuSeparator : Control
    {
        public BunifuSeparator() { SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true); }
        public Color LineColor { get; set; } = Color.LightGray;
        public int LineThickness { get; set; } = 1;
        public int Transparency { get; set; } = 255;
        public bool Vertical { get; set; }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen pen = new Pen(Color.FromArgb(Math.Max(0, Math.Min(255, Transparency)), LineColor), LineThickness))
            {
                if (Vertical) e.Graphics.DrawLine(pen, Width / 2, 0, Width / 2, Height);
                else e.Graphics.DrawLine(pen, 0, Height / 2, Width, Height / 2);
            }
        }
    }

    /// <summary>A flat button that shows its icon on the left and its Text.</summary>
    public class BunifuFlatButton : Control
    {
        private bool hover;
        public BunifuFlatButton()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        }
        public bool Active { get; set; }
        public Color Activecolor { get; set; }
        /// <summary>
        /// BorderRadius, Iconcolor, IconMarginRight, IconRightVisible and the right and selected
        /// icon images are kept but never drawn here. Bunifu's button uses them to round its
        /// corners and draw its right icon.
        /// </summary>
        public int BorderRadius { get; set; }
        public string ButtonText { get { return Text; } set { Text = value; } }
        public Color DisabledColor { get; set; } = Color.Gray;
        public Color Iconcolor { get; set; }
        public Image Iconimage { get; set; }
        public Image Iconimage_right { get; set; }
        public Image Iconimage_right_Selected { get; set; }
        public Image Iconimage_Selected { get; set; }
        public int IconMarginLeft { get; set; }
        public int IconMarginRight { get; set; }
        public bool IconRightVisible { get; set; }
        public double IconRightZoom { get; set; }
        public bool IconVisible { get; set; } = true;
        public double IconZoom { get; set; } = 90;
        public bool IsTab { get; set; }
        public Color Normalcolor { get; set; }
        public Color OnHovercolor { get; set; }
        public Color OnHoverTextColor { get; set; } = Color.White;
        public bool selected { get; set; }
        public ContentAlignment TextAlign { get; set; } = ContentAlignment.MiddleLeft;
        public Color Textcolor { get; set; } = Color.White;
        public Font TextFont { get; set; }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Color fill = !Enabled ? DisabledColor : hover ? OnHovercolor : Active || selected ? Activecolor : Normalcolor;
            e.Graphics.Clear(fill);
            int icon = 0;
            if (IconVisible && Iconimage != null)
            {
                icon = (int)(Height * IconZoom / 100.0);
                e.Graphics.DrawImage(Iconimage, new Rectangle(IconMarginLeft + (Height - icon) / 2, (Height - icon) / 2, icon, icon));
                icon = IconMarginLeft + Height;
            }
            TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                | (TextAlign == ContentAlignment.MiddleCenter ? TextFormatFlags.HorizontalCenter : TextAlign == ContentAlignment.MiddleRight ? TextFormatFlags.Right : TextFormatFlags.Left);
            TextRenderer.DrawText(e.Graphics, Text, TextFont ?? Font, new Rectangle(icon, 0, Width - icon, Height), hover && Enabled ? OnHoverTextColor : Textcolor, flags);
        }
    }

    /// <summary>An image button that grows a little while the pointer is over it.</summary>
    public class BunifuImageButton : PictureBox
    {
        private bool hover;
        public Image ImageActive { get; set; }
        public int Zoom { get; set; } = 10;
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Image image = hover && ImageActive != null ? ImageActive : Image;
            if (image == null) return;
            int inset = hover ? 0 : Zoom;
            e.Graphics.DrawImage(image, new Rectangle(inset / 2, inset / 2, Width - inset, Height - inset));
        }
    }

    /// <summary>Lets the user move the target's form by dragging the target.</summary>
    public class BunifuDragControl : Component
    {
        private Control target;
        private Point start;
        public BunifuDragControl(IContainer container) { container.Add(this); }
        public bool Fixed { get; set; }
        public bool Horizontal { get; set; } = true;
        public bool Vertical { get; set; } = true;
        public Control TargetControl
        {
            get { return target; }
            set
            {
                if (target != null) { target.MouseDown -= Down; target.MouseMove -= Move; }
                target = value;
                if (target != null) { target.MouseDown += Down; target.MouseMove += Move; }
            }
        }
        private void Down(object sender, MouseEventArgs e) { start = e.Location; }
        private void Move(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            Form form = target.FindForm();
            if (form == null) return;
            form.Location = new Point(form.Left + (Horizontal ? e.X - start.X : 0), form.Top + (Vertical ? e.Y - start.Y : 0));
        }
    }
}
