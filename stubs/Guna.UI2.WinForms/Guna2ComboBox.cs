// Stand-in for the Guna.UI2.WinForms control library, which no package registry here serves.
// It holds only the members that FrmStart uses: an owner-drawn combo box that paints its items.
using System.Drawing;
using System.Windows.Forms;

namespace Guna.UI2.WinForms
{
    public class Guna2ComboBox : ComboBox
    {
        public Guna2ComboBox()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            DrawMode = DrawMode.OwnerDrawFixed;
            DropDownStyle = ComboBoxStyle.DropDownList;
        }

        public Color FillColor { get; set; } = Color.White;
        public Color FocusedColor { get; set; }
        public Guna2State FocusedState { get; } = new Guna2State();
        public Guna2State HoverState { get; } = new Guna2State();
        public Guna2State ItemsAppearance { get; } = new Guna2State();
        public Guna2State ShadowDecoration { get; } = new Guna2State();

        /// <summary>The item selected once the items are there.</summary>
        public int StartIndex
        {
            get { return SelectedIndex; }
            set { if (value < Items.Count) SelectedIndex = value; }
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            bool selected = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0;
            using (Brush fill = new SolidBrush(selected ? ControlPaint.Light(FillColor) : FillColor))
                e.Graphics.FillRectangle(fill, e.Bounds);
            if (e.Index >= 0)
                TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), Font, e.Bounds, ForeColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
            base.OnDrawItem(e);
        }
    }

    /// <summary>The appearance settings of one state; FrmStart only ties each to its combo box.</summary>
    public class Guna2State
    {
        public Control Parent { get; set; }
    }
}
