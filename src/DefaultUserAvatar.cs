using System.Drawing;
using System.Drawing.Drawing2D;

namespace AStockFloatWatch
{
    /// <summary>
    /// The avatar shown until the user picks one: a head and shoulders on a pale round tile.
    /// </summary>
    public static class DefaultUserAvatar
    {
        public static Bitmap Create(int size)
        {
            var bitmap = new Bitmap(size, size);
            using (Graphics g = Graphics.FromImage(bitmap))
            using (var tile = new SolidBrush(DesktopTheme.PaleBlue))
            using (var figure = new SolidBrush(DesktopTheme.Blue))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.FillEllipse(tile, 0, 0, size - 1, size - 1);
                g.FillEllipse(figure, size * 0.34f, size * 0.2f, size * 0.32f, size * 0.32f);
                using (var clip = new GraphicsPath())
                {
                    clip.AddEllipse(0, 0, size - 1, size - 1);
                    g.SetClip(clip);
                    g.FillEllipse(figure, size * 0.18f, size * 0.58f, size * 0.64f, size * 0.6f);
                }
            }
            return bitmap;
        }
    }
}
