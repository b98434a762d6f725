using System.Drawing.Drawing2D;

namespace L2Updater.App;

/// <summary>
/// The window's art. No art files ship with the program: the icon is taken from an embedded
/// "app.ico" when the build carries one, and the background is drawn in Theme's colours.
/// </summary>
internal static class Skin
{
    /// <summary>
    /// The window's icon, or null when the build carries none.
    /// </summary>
    public static Icon? LoadIcon()
    {
        using Stream? stream = typeof(Skin).Assembly.GetManifestResourceStream(typeof(Skin), "app.ico");
        return stream is null ? null : new Icon(stream);
    }

    /// <summary>
    /// The window background at the given size, with the news and servers panels drawn at their
    /// bounds.
    /// </summary>
    public static Bitmap RenderBackground(Size size, Rectangle newsBounds, Rectangle serversBounds)
    {
        Bitmap bitmap = new(Math.Max(size.Width, 1), Math.Max(size.Height, 1));
        using Graphics g = Graphics.FromImage(bitmap);
        Rectangle all = new(Point.Empty, bitmap.Size);
        using (LinearGradientBrush brush = new(all, Theme.Panel, Theme.Background, LinearGradientMode.Vertical))
        {
            g.FillRectangle(brush, all);
        }
        using Pen gold = new(Theme.GoldDark, 1f);
        g.DrawLine(gold, 0, 0, bitmap.Width, 0);
        DrawPanel(g, newsBounds);
        DrawPanel(g, serversBounds);
        return bitmap;
    }

    private static void DrawPanel(Graphics g, Rectangle bounds)
    {
        if (bounds.Width < 2 || bounds.Height < 2)
        {
            return;
        }
        using SolidBrush fill = new(Color.FromArgb(220, Theme.Panel));
        using Pen border = new(Theme.GoldDark, 1f);
        g.FillRectangle(fill, bounds);
        g.DrawRectangle(border, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
    }
}
