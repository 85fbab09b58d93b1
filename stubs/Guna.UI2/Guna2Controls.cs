// Stand-in for the Guna.UI2.WinForms controls that EmailSettingsForm uses: the plain WinForms
// controls with only the styling members that the program sets. Colours map onto the plain
// control's colours; corner radius and hover/pressed/focus styles are kept but not drawn.
using System.Drawing;
using System.Windows.Forms;

namespace Guna.UI2.WinForms
{
    public class Guna2StateStyle
    {
        public Color BorderColor { get; set; }
        public Color FillColor { get; set; }
    }

    public class Guna2TextBox : TextBox
    {
        public Color FillColor { get => BackColor; set => BackColor = value; }
        public Color BorderColor { get; set; }
        public int BorderRadius { get; set; }
        public Guna2StateStyle FocusedState { get; } = new Guna2StateStyle();
    }

    public class Guna2CheckBox : CheckBox
    {
        public Guna2StateStyle CheckedState { get; } = new Guna2StateStyle();
    }

    public class Guna2Button : Button
    {
        public Color FillColor { get => BackColor; set => BackColor = value; }
        public Color PressedColor { get; set; }
        public int BorderRadius { get; set; }
        public Guna2StateStyle HoverState { get; } = new Guna2StateStyle();
    }
}
