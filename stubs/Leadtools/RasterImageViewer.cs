// Stand-in for LEADTOOLS' WinForms parts (namespace Leadtools.WinForms): the image viewer control,
// the page printer and the coordinate transformer, only as far as FenroMex calls them.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace Leadtools.WinForms
{
    public enum RasterViewerInteractiveMode { None, Pan, Region, Floater }

    /// <summary>
    /// Paints the image at a scale (ScaleFactor, or fitted by SizeMode) with scroll bars. Physical
    /// coordinates are the control's client pixels, logical ones the image's pixels. ScrollPosition
    /// is the image origin's scroll offset, zero or negative as ScrollableControl.AutoScrollPosition.
    /// </summary>
    public class RasterImageViewer : ScrollableControl
    {
        private RasterImage _image;
        private RasterImage _floaterImage;
        private RasterPaintSizeMode _sizeMode = RasterPaintSizeMode.Normal;
        private RasterPaintAlignMode _hAlign, _vAlign;
        private double _scaleFactor = 1, _lastScale;
        private Point _down, _downScroll;
        private bool _dragging;

        public RasterImageViewer()
        {
            AutoScroll = true;
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        }

        public event EventHandler ScaleFactorChanged;
        public event EventHandler ImageChanged;

        public bool DoubleBuffer { get { return DoubleBuffered; } set { DoubleBuffered = value; } }
        /// <summary>
        /// BorderStyle is only stored in this stub and no border is drawn, unlike the LEADTOOLS
        /// control, which paints the chosen border.
        /// </summary>
        public BorderStyle BorderStyle { get; set; }
        public bool AutoResetScrollPosition { get; set; }
        public bool AutoDisposeImages { get; set; }
        public bool EnableScrollingInterface { get; set; }
        public RasterPaintProperties PaintProperties { get; set; }
        public RasterViewerInteractiveMode InteractiveMode { get; set; }
        public Point FloaterPosition { get; set; }

        public RasterPaintSizeMode SizeMode { get { return _sizeMode; } set { _sizeMode = value; UpdateView(); } }
        public RasterPaintAlignMode HorizontalAlignMode { get { return _hAlign; } set { _hAlign = value; UpdateView(); } }
        public RasterPaintAlignMode VerticalAlignMode { get { return _vAlign; } set { _vAlign = value; UpdateView(); } }

        public bool IsImageAvailable { get { return _image != null; } }

        public RasterImage Image
        {
            get { return _image; }
            set
            {
                if (_image == value) return;
                if (_image != null)
                {
                    _image.Changed -= Image_Changed;
                    if (AutoDisposeImages) _image.Dispose();
                }
                _image = value;
                if (_image != null) _image.Changed += Image_Changed;
                if (AutoResetScrollPosition) AutoScrollPosition = Point.Empty;
                UpdateView();
                if (ImageChanged != null) ImageChanged(this, EventArgs.Empty);
            }
        }

        public RasterImage FloaterImage { get { return _floaterImage; } set { _floaterImage = value; Invalidate(); } }

        /// <summary>The scale the image is painted at, fitted ones included.</summary>
        public double ScaleFactor
        {
            get { return CurrentXScaleFactor; }
            set { _scaleFactor = value; UpdateView(); }
        }

        public double CurrentXScaleFactor
        {
            get
            {
                if (!IsImageAvailable) return _scaleFactor;
                double w = Width / (double)_image.ImageWidth, h = Height / (double)_image.ImageHeight;
                switch (_sizeMode)
                {
                    case RasterPaintSizeMode.Fit: return _scaleFactor * Math.Min(1, Math.Min(w, h));
                    case RasterPaintSizeMode.FitAlways: return _scaleFactor * Math.Min(w, h);
                    case RasterPaintSizeMode.FitWidth:
                        // Room is left for the vertical scroll bar the fitted page will need.
                        if (_image.ImageHeight * w > Height) w = (Width - SystemInformation.VerticalScrollBarWidth) / (double)_image.ImageWidth;
                        return _scaleFactor * w;
                    default: return _scaleFactor;
                }
            }
        }

        public double CurrentYScaleFactor { get { return CurrentXScaleFactor; } }

        public Point ScrollPosition
        {
            get { return AutoScrollPosition; }
            set { AutoScrollPosition = new Point(-value.X, -value.Y); Invalidate(); }
        }

        /// <summary>Where the whole image is painted, in client pixels (negative when scrolled).</summary>
        public Rectangle PhysicalViewRectangle
        {
            get
            {
                if (!IsImageAvailable) return Rectangle.Empty;
                double s = CurrentXScaleFactor;
                Size size = new Size((int)Math.Round(_image.ImageWidth * s), (int)Math.Round(_image.ImageHeight * s));
                Size client = ClientSize;
                return new Rectangle(Align(_hAlign, client.Width - size.Width) + AutoScrollPosition.X, Align(_vAlign, client.Height - size.Height) + AutoScrollPosition.Y, size.Width, size.Height);
            }
        }

        /// <summary>Logical (image) to physical (client) pixels.</summary>
        public Matrix Transform
        {
            get
            {
                Rectangle r = PhysicalViewRectangle;
                float s = (float)CurrentXScaleFactor;
                return new Matrix(s, 0, 0, s, r.X, r.Y);
            }
        }

        /// <summary>Scrolls so the given client point comes to the middle of the view.</summary>
        public void CenterAtPoint(Point point)
        {
            AutoScrollPosition = new Point(point.X - AutoScrollPosition.X - ClientSize.Width / 2, point.Y - AutoScrollPosition.Y - ClientSize.Height / 2);
            Invalidate();
        }

        /// <summary>Scales so the given client rectangle fills the view, and centres it.</summary>
        public void ZoomToRectangle(Rectangle rect)
        {
            if (!IsImageAvailable || rect.Width <= 0 || rect.Height <= 0) return;
            Transformer t = new Transformer(Transform);
            PointF a = t.PointToLogical(rect.Location), b = t.PointToLogical(new PointF(rect.Right, rect.Bottom));
            ScaleFactor = Math.Min(ClientSize.Width / (b.X - a.X), ClientSize.Height / (b.Y - a.Y));
            CenterAtPoint(Point.Round(new Transformer(Transform).PointToPhysical(new PointF((a.X + b.X) / 2, (a.Y + b.Y) / 2))));
        }

        private static int Align(RasterPaintAlignMode mode, int room)
        {
            if (room <= 0 || mode == RasterPaintAlignMode.Near) return 0;
            return mode == RasterPaintAlignMode.Center ? room / 2 : room;
        }

        private void UpdateView()
        {
            Size size = PhysicalViewRectangle.Size;
            if (AutoScrollMinSize != size) AutoScrollMinSize = size;
            double s = CurrentXScaleFactor;
            if (s != _lastScale)
            {
                _lastScale = s;
                if (ScaleFactorChanged != null) ScaleFactorChanged(this, EventArgs.Empty);
            }
            Invalidate();
        }

        private void Image_Changed(object sender, RasterImageChangedEventArgs e)
        {
            UpdateView();
        }

        protected override void OnResize(EventArgs e)
        {
            UpdateView();
            base.OnResize(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (!IsImageAvailable) return;
            // Of the paint properties, only the ScaleToGray flag has an effect in this stub, and
            // it becomes bicubic interpolation rather than LEADTOOLS' own scale-to-gray
            // resampling.
            if ((PaintProperties.PaintDisplayMode & RasterPaintDisplayModeFlags.ScaleToGray) != 0)
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.DrawImage(_image.Bitmap, PhysicalViewRectangle);
            Matrix m = Transform;
            if (_floaterImage != null)
                e.Graphics.DrawImage(_floaterImage.Bitmap, ToPhysical(m, new Rectangle(FloaterPosition, _floaterImage.Bitmap.Size)));
            if (_image.HasRegion)
                using (Pen pen = new Pen(Color.Blue) { DashStyle = DashStyle.Dash })
                    e.Graphics.DrawRectangle(pen, ToPhysical(m, _image.GetRegionBounds(null)));
        }

        private static Rectangle ToPhysical(Matrix m, Rectangle r)
        {
            PointF[] p = { r.Location, new PointF(r.Right, r.Bottom) };
            m.TransformPoints(p);
            return Rectangle.FromLTRB((int)p[0].X, (int)p[0].Y, (int)p[1].X, (int)p[1].Y);
        }

        // Pan: dragging scrolls the image. Region: dragging a rectangle sets the image's region.
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            _dragging = IsImageAvailable && e.Button == MouseButtons.Left;
            _down = e.Location;
            _downScroll = ScrollPosition;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Only Pan and Region react to dragging in this stub; in Floater mode the floater is
            // never moved, whereas the LEADTOOLS viewer lets the user drag it.
            if (_dragging && InteractiveMode == RasterViewerInteractiveMode.Pan)
                ScrollPosition = new Point(_downScroll.X + e.X - _down.X, _downScroll.Y + e.Y - _down.Y);
            if (_dragging && InteractiveMode == RasterViewerInteractiveMode.Region)
            {
                Transformer t = new Transformer(Transform);
                PointF a = t.PointToLogical(_down), b = t.PointToLogical(e.Location);
                _image.SetRegion(Rectangle.FromLTRB((int)Math.Min(a.X, b.X), (int)Math.Min(a.Y, b.Y), (int)Math.Max(a.X, b.X), (int)Math.Max(a.Y, b.Y)));
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            _dragging = false;
            base.OnMouseUp(e);
        }
    }

    /// <summary>Converts points by a logical-to-physical matrix and back.</summary>
    public class Transformer
    {
        private readonly Matrix _matrix;

        public Transformer(Matrix transform) { _matrix = transform; }

        public PointF PointToPhysical(PointF point)
        {
            PointF[] p = { point };
            _matrix.TransformPoints(p);
            return p[0];
        }

        public PointF PointToLogical(PointF point)
        {
            PointF[] p = { point };
            using (Matrix inverse = _matrix.Clone())
            {
                inverse.Invert();
                inverse.TransformPoints(p);
            }
            return p[0];
        }
    }

    /// <summary>Draws the image onto a print page, fitted to the page and centred.</summary>
    public class RasterImagePrinter
    {
        public PrintDocument PrintDocument { get; set; }
        public RasterPaintSizeMode SizeMode { get; set; }
        public RasterPaintAlignMode HorizontalAlignMode { get; set; }
        public RasterPaintAlignMode VerticalAlignMode { get; set; }
        public bool UseDpi { get; set; }
        public Rectangle ImageRectangle { get; set; }
        public RectangleF PageRectangle { get; set; }
        public bool UseMargins { get; set; }

        public void Print(RasterImage image, int pageNumber, PrintPageEventArgs e)
        {
            // This stub ignores pageNumber, SizeMode, both align modes, UseDpi, ImageRectangle and
            // PageRectangle, and always fits the image to the margins or page and centres it,
            // whereas the LEADTOOLS printer places the image by these settings.
            Rectangle page = UseMargins ? e.MarginBounds : e.PageBounds;
            float s = Math.Min(page.Width / (float)image.ImageWidth, page.Height / (float)image.ImageHeight);
            SizeF size = new SizeF(image.ImageWidth * s, image.ImageHeight * s);
            e.Graphics.DrawImage(image.Bitmap, page.X + (page.Width - size.Width) / 2, page.Y + (page.Height - size.Height) / 2, size.Width, size.Height);
        }
    }
}
