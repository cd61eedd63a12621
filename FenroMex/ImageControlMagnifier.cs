using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Leadtools;
using System.Runtime.InteropServices;

namespace FenroMex
{
  /// <summary>
  /// A window showing Rectangle (image pixels) of the page enlarged; OnClose is raised when it
  /// closes.
  /// </summary>
  [ComVisible(false)]
  public class ImageControlMagnifier : Form
  {
    public delegate void OnCloseDelegate(ImageControlMagnifier magnifier);
    public event OnCloseDelegate OnClose;

    private PictureBox picture;

    public Rectangle Rectangle { get; set; }

    public ImageControlMagnifier()
    {
      picture = new PictureBox();
      picture.Dock = DockStyle.Fill;
      picture.SizeMode = PictureBoxSizeMode.Zoom;
      Controls.Add(picture);
      FormBorderStyle = FormBorderStyle.SizableToolWindow;
      ShowInTaskbar = false;
      ClientSize = new Size(400, 300);
    }

    /// <summary>
    /// Copies Rectangle of the image, so the window keeps it when the page is replaced.
    /// </summary>
    public void SetImage(RasterImage image)
    {
      if (image == null) return;
      IntPtr hbitmap = image.ToHBitmap();
      try
      {
        using (Bitmap page = Image.FromHbitmap(hbitmap))
        {
          Rectangle rect = Rectangle.Intersect(Rectangle, new Rectangle(0, 0, page.Width, page.Height));
          if (rect.Width <= 0 || rect.Height <= 0) return;
          Image old = picture.Image;
          picture.Image = page.Clone(rect, PixelFormat.Format32bppArgb);
          if (old != null) old.Dispose();
        }
      }
      finally
      {
        ThumbsImage.DeleteObject(hbitmap);
      }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
      base.OnFormClosed(e);
      if (OnClose != null) OnClose(this);
    }
  }
}
