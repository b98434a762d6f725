/*
 * Holds the shared palette, fonts and button styling for the Windows Forms screens, plus an
 * interface for objects that can return a background bitmap. The colors and fonts are static
 * readonly, created once and shared by every control that uses them, so no single control should
 * dispose a Theme font. ApplyFlatButton styles a button in one of two ways, depending on whether
 * it is a GoldButton or an ordinary Button.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace L2Updater.App;

/// <summary>
/// Implemented by anything that can hand out a Bitmap to serve as a background.
/// </summary>
internal interface IBackgroundHost
{
    Bitmap GetBackground();
}

internal static class Theme
{
    public static readonly Color Background = Color.FromArgb(20, 18, 15);
    public static readonly Color Panel = Color.FromArgb(30, 26, 21);
    public static readonly Color Gold = Color.FromArgb(214, 178, 94);
    public static readonly Color GoldLight = Color.FromArgb(244, 220, 148);
    public static readonly Color GoldDark = Color.FromArgb(147, 110, 44);
    public static readonly Color Text = Color.FromArgb(232, 220, 192);
    public static readonly Color MutedText = Color.FromArgb(191, 179, 153);
    public static readonly Color Online = Color.FromArgb(108, 192, 112);
    public static readonly Color Offline = Color.FromArgb(160, 80, 80);

    public static readonly Font TitleFont = new("Segoe UI", 18F, FontStyle.Bold);
    public static readonly Font SectionFont = new("Segoe UI", 11.5F, FontStyle.Bold);
    public static readonly Font RegularFont = new("Segoe UI", 10.5F, FontStyle.Regular);
    public static readonly Font BoldFont = new("Segoe UI", 10.5F, FontStyle.Bold);
    public static readonly Font PlayFont = new("Segoe UI", 14F, FontStyle.Bold);
    public static readonly Font DoneFont = new("Segoe UI", 30F, FontStyle.Bold);
    public static readonly Font SmallFont = new("Segoe UI", 9.5F, FontStyle.Regular);

    /// <summary>
    /// A GoldButton only gets its Primary flag and font set, then the method returns early. Any
    /// other Button becomes flat with a one-pixel gold border. A primary button gets a gold fill
    /// with text in the background color, and any other button a panel fill with normal text.
    /// isPrimary defaults to false.
    /// </summary>
    public static void ApplyFlatButton(Button button, bool isPrimary = false)
    {
        // Returning here leaves FlatStyle, border and colors to the GoldButton itself.
        if (button is GoldButton gold)
        {
            gold.Primary = isPrimary;
            gold.Font = isPrimary ? PlayFont : RegularFont;
            return;
        }

        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = Gold;

        if (isPrimary)
        {
            button.BackColor = Gold;
            button.ForeColor = Background;
            button.Font = PlayFont;
        }
        else
        {
            button.BackColor = Panel;
            button.ForeColor = Text;
            button.Font = RegularFont;
        }
    }
}
