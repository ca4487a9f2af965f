/*
 * Draws the toolbar's icons: Icon strokes one small line drawing per key with an antialiased
 * dark-green pen of width 1.6 onto a new 19×19 bitmap and hands that bitmap to the caller. A key
 * with no case gets the bitmap with nothing drawn on it.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WasmsAgent {
  internal sealed class DeskToolbarRenderer : ToolStripProfessionalRenderer {
    // Plain 19×19 glyphs in the bar's green, one for each toolbar key.
    internal static Image Icon(string key) {
      var image = new Bitmap(19, 19);
      using (var g = Graphics.FromImage(image)) using (var pen = new Pen(Color.FromArgb(19,69,49), 1.6F)) {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        switch (key) {
          case "inbox": g.DrawRectangle(pen, 2, 4, 15, 11); g.DrawLines(pen, new[] { new PointF(2,10), new PointF(6,10), new PointF(8,12), new PointF(11,12), new PointF(13,10), new PointF(17,10) }); break;
          // In GDI+ angles run clockwise from three o'clock, so starting at -30° and sweeping 300°
          // ends at the top and leaves a gap at the upper right, where the arrowhead lines sit.
          case "refresh": g.DrawArc(pen, 3, 3, 13, 13, -30, 300); g.DrawLines(pen, new[] { new PointF(16,2), new PointF(16,7), new PointF(11,7) }); break;
          case "portal": g.DrawEllipse(pen, 2, 2, 15, 15); g.DrawEllipse(pen, 6, 2, 7, 15); g.DrawLine(pen, 2, 9.5F, 17, 9.5F); break;
          case "help": g.DrawEllipse(pen, 2, 2, 15, 15); g.DrawArc(pen, 7, 5, 5, 5, 180, 250); g.DrawLine(pen, 9.5F, 10, 9.5F, 12); g.DrawLine(pen, 9.5F, 13.5F, 9.5F, 15); break;
          case "bell": g.DrawArc(pen, 5, 3, 9, 9, 180, 180); g.DrawLines(pen, new[] { new PointF(5,7.5F), new PointF(4,14), new PointF(15,14), new PointF(14,7.5F) }); g.DrawLine(pen, 8, 16, 11, 16); break;
          case "language": g.DrawLines(pen, new[] { new PointF(4,16), new PointF(9.5F,3), new PointF(15,16) }); g.DrawLine(pen, 6.5F, 11, 12.5F, 11); break;
          case "settings":
            // Each pass moves the origin to the centre (9.5, 9.5) and rotates by the pass's angle,
            // so the line from 0,5 to 0,8 is one tooth between radius 5 and 8. The eight passes at
            // 45° steps give eight teeth, and the reset at the start of each pass stops the
            // rotations from adding up.
            for (int angle = 0; angle < 360; angle += 45) { g.ResetTransform(); g.TranslateTransform(9.5F, 9.5F); g.RotateTransform(angle); g.DrawLine(pen, 0, 5, 0, 8); }
            // The reset returns to image coordinates for the rings, which are centred on 9.5 with
            // diameters 10 and 4.
            g.ResetTransform(); g.DrawEllipse(pen, 4.5F, 4.5F, 10, 10); g.DrawEllipse(pen, 7.5F, 7.5F, 4, 4); break;
        }
      }
      return image;
    }
  }
}
