/*
 * A WPF user control that shows a bitmap in a scroll viewer and lets the user pan it by dragging,
 * zoom it, drag out a rectangular selection, or adjust a four-corner quadrilateral with draggable
 * handles. CanvasMode decides how a left-button press on the image is handled. In Scrolling, the
 * press captures the mouse and drives the viewer offsets. In Selection, it draws a styled
 * rectangle, and on release converts it to bitmap pixel coordinates for a callback.
 * BeginCorrectRegion seeds the quadrilateral from edge detection or fixed insets, dragging a
 * handle moves the matching polygon vertex, and GetScaledPoints maps the vertices back to pixels.
 * Zoom is refitted on size and image changes according to CurrentZoomMode.
 */
using System;

using System.Windows.Controls;

using EdgeDetection.Interfaces;

using System.Windows.Input;

using System.Windows;

using System.Windows.Shapes;

using System.Windows.Media;

using System.Windows.Media.Imaging;

using System.ComponentModel;

using System.Diagnostics;

using EdgeDetection.Utils;

using System.Windows.Data;

namespace EdgeDetection.Controls
{
    public partial class CanvasImage : UserControl, INotifyPropertyChanged, IRegionSelection, IImageViewer, IZoomable
    {
        /// <summary>
        /// Backing field for IsMagnifierVisible. It is turned on when a correction handle is
        /// grabbed and off whenever the correction elements are removed.
        /// </summary>
        private Boolean isMagnifierVisible = false;

        public Boolean IsMagnifierVisible
        {
            get { return isMagnifierVisible; }
            set { 
                // Notifies only on a real change, so repeated hide calls from
                // RemoveCorrectElements raise no extra PropertyChanged events.
                if (isMagnifierVisible != value)
                {
                    isMagnifierVisible = value;
                    NotifyChanged("IsMagnifierVisible");
                }
                
            }
        }
        /// <summary>
        /// Signature of ButtonEnableEvent, which CancelCorrectionRegion raises directly with no
        /// null check. A handler must therefore be attached before that call.
        /// </summary>
        public delegate void buttonEnableDelegate();

        public event buttonEnableDelegate ButtonEnableEvent;

        /// <summary>
        /// Blank border kept on each side when fitting. It is subtracted twice per axis, e.g. a
        /// viewer 880 wide and an image 400 wide give (880 - 80) / 400 = 2.
        /// </summary>
        private const int IMAGE_MARGIN_WIDTH = 40;
        private const int IMAGE_MARGIN_HEIGHT = 40;
        
        //Ellipse variables for correct the region
        private const double ELLIPSE_WIDTH = 60;
        /// <summary>
        /// Handle diameter and initial inset in screen units. Each use divides by Zoom so the
        /// handle keeps the same on-screen size at any zoom.
        /// </summary>
        private const double ELLIPSE_HEIGHT = 60;
        private const double ELLIPSE_INITIAL_POS = 60;

        /// <summary>
        /// Drag state for the correction handle being moved. It holds the handle, the last pointer
        /// position in canvasSurface coordinates, and the polygon vertex index, which equals the
        /// handle's Tag (0 to 3).
        /// </summary>
        private Ellipse m_ellipseCurrent = null;
        private Point m_ptLastPosition;
        private int m_ndxPolyCurrent = -1;

        /// <summary>
        /// Last completed selection in bitmap pixel coordinates, as produced by GetRealSelection.
        /// </summary>
        private System.Drawing.Rectangle croppedRegion;
        private Style selectionStyle;
        /// <summary>
        /// Scroll offsets captured at the press, so panning is computed relative to where the drag
        /// began rather than accumulated per move.
        /// </summary>
        private Point initialScroll;

        /// <summary>
        /// Correction overlay: one polygon and four handles, all null while no correction is
        /// active. ellipse1 to ellipse4 sit on polygon points 0 to 3, in the order top-left,
        /// top-right, bottom-right, bottom-left.
        /// </summary>
        private FrameworkElement polygon;
        private FrameworkElement ellipse1;
        private FrameworkElement ellipse2;
        private FrameworkElement ellipse3;
        private FrameworkElement ellipse4;

        /// <summary>
        /// Bound onto the inner ScrollViewer in SetBindings, so callers control its vertical
        /// scrollbar through this property.
        /// </summary>
        public static DependencyProperty VerticalScrollBarVisibilityProperty = DependencyProperty.Register("VerticalScrollBarVisibility", typeof(ScrollBarVisibility), typeof(CanvasImage));

        private CanvasMode canvasMode = CanvasMode.Scrolling;
        private ZoomMode currentZoomMode = ZoomMode.Normal;
        /// <summary>
        /// When true, Loaded and every image size change call ZoomSize, so the image is refitted to
        /// the viewer.
        /// </summary>
        private bool shouldSetInitialSize = true;

        /// <summary>
        /// The setter always clears the selection rectangle and the correction elements before
        /// notifying, even when the new mode equals the old one.
        /// </summary>
        public CanvasMode CanvasMode
        {
            get { return canvasMode; }
            set
            {
                canvasMode = value;
                OnCanvasModeChanged();
                NotifyChanged("CanvasMode");
            }
        }

        /// <summary>
        /// Plain setter: changing the mode here does not rezoom. The new mode takes effect on the
        /// next control resize or image change.
        /// </summary>
        public ZoomMode CurrentZoomMode
        {
            get { return currentZoomMode; }
            set { currentZoomMode = value; }
        }

        public bool ShouldSetInitialSize
        {
            get { return shouldSetInitialSize; }
            set { shouldSetInitialSize = value; }
        }

        /// <summary>
        /// Changing this runs OnCurrentPageChanged, which freezes the bitmap and refits the zoom.
        /// The image element receives it through a one-way binding.
        /// </summary>
        public ImageSource ImageSource
        {
            get { return (ImageSource)GetValue(ImageSourceProperty); }
            set { SetValue(ImageSourceProperty, value); }
        }
        public static readonly DependencyProperty ImageSourceProperty = DependencyProperty.Register("ImageSource", typeof(ImageSource), typeof(CanvasImage), new FrameworkPropertyMetadata(OnCurrentPageChanged));

        /// <summary>
        /// Pixel dimensions of the displayed bitmap, refreshed on each image size change.
        /// </summary>
        private double pixelWidth = 0;
        private double pixelHeight = 0;

        /// <summary>
        /// Press position relative to the viewer. Null means no pan or selection drag is in
        /// progress, and it is reset on every left-button release.
        /// </summary>
        private Point? initialMouse = null;
        /// <summary>
        /// Selection rectangle on canvasSurface. It is created lazily on the first move of a
        /// selection drag and removed when the mode changes or the selection is cancelled.
        /// </summary>
        private FrameworkElement selectedRegion = null;

        /// <summary>
        /// Offset of the image inside canvasSurface when the canvas is larger than the image,
        /// assuming the image is centred. Set by GetScaledPoints.
        /// </summary>
        private double dImgX = 0;
        private double dImgY = 0;

        public System.Drawing.Rectangle CroppedRegion
        {
            get { return croppedRegion; }
            set { croppedRegion = value; }
        }

        /// <summary>
        /// Wires the magnifier to render LayoutRoot and sets Zoom to 1 before any fitting. It also
        /// makes the control its own DataContext, so markup bindings resolve against its
        /// properties. The Loaded and Unloaded handlers attach and detach the image mouse and size
        /// handlers.
        /// </summary>
        public CanvasImage()
        {
            this.InitializeComponent();
            
            // The cast throws unless the magnifier's Fill is a VisualBrush. Pointing it at
            // LayoutRoot lets the magnifier show the control's own content.
            VisualBrush b = (VisualBrush)magnifierEllipse.Fill;
            b.Visual = this.LayoutRoot;
			
			Zoom = 1;
            this.DataContext = this;
            canvasSurface.DataContext = this;
            SetBindings();

            // The `as` cast yields null if the resource is not a Style, and crop rectangles then
            // get no style.
            selectionStyle = this.Resources["defaultCropperStyle"] as Style;
            this.Loaded += new RoutedEventHandler(CanvasImage_Loaded);
            this.Unloaded +=new RoutedEventHandler(CanvasImage_Unloaded);
            
        }

        /// <summary>
        /// Mirrors CanvasImage_Loaded. Removing a handler that was never attached is a no-op, so
        /// Unloaded is safe to run at any time.
        /// </summary>
        private void CanvasImage_Unloaded(object sender, RoutedEventArgs e)
        {
            this.imgCurrentInvoice.PreviewMouseLeftButtonUp -= imgCurrentInvoice_PreviewMouseLeftButtonUp;
            this.imgCurrentInvoice.PreviewMouseLeftButtonDown -= imgCurrentInvoice_PreviewMouseLeftButtonDown;
            this.imgCurrentInvoice.SizeChanged -= imgCurrentInvoice_SizeChanged;
            this.SizeChanged -= CanvasImage_SizeChanged;
            this.imgCurrentInvoice.MouseMove -= imgCurrentInvoice_MouseMove;
            this.imgCurrentInvoice.MouseMove -= Selection_MouseMove;
        }

        /// <summary>
        /// Because Unloaded removes these handlers, each reload adds exactly one copy of each. The
        /// layout updates force ActualWidth/ActualHeight to be current for later measurements.
        /// </summary>
        private void CanvasImage_Loaded(object sender, RoutedEventArgs e)
        {
            this.imgCurrentInvoice.PreviewMouseLeftButtonUp += new MouseButtonEventHandler(imgCurrentInvoice_PreviewMouseLeftButtonUp);
            this.imgCurrentInvoice.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(imgCurrentInvoice_PreviewMouseLeftButtonDown);
            this.imgCurrentInvoice.SizeChanged += new SizeChangedEventHandler(imgCurrentInvoice_SizeChanged);
            this.SizeChanged += new SizeChangedEventHandler(CanvasImage_SizeChanged);
            if (shouldSetInitialSize)
                ZoomSize();

            this.UpdateLayout();
            this.canvasSurface.UpdateLayout();
        }

        /// <summary>
        /// Returns early until a source is present. The cast throws if the source is an ImageSource
        /// other than BitmapImage.
        /// </summary>
        private void imgCurrentInvoice_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (imgCurrentInvoice.Source == null)
                return;

            pixelWidth = ((BitmapImage)imgCurrentInvoice.Source).PixelWidth;
            pixelHeight = ((BitmapImage)imgCurrentInvoice.Source).PixelHeight;

            // Sizes canvasSurface to the rendered image so the overlay shapes share the image's
            // coordinate space. Correction_MouseMove clamps against the same size.
            canvasSurface.Width = e.NewSize.Width;
            canvasSurface.Height = e.NewSize.Height;

            this.UpdateLayout();
            this.canvasSurface.UpdateLayout();

            if (shouldSetInitialSize)
                ZoomSize();
        }

        private void OnCanvasModeChanged()
        {
            canvasSurface.Children.Remove(selectedRegion);
            selectedRegion = null;

            RemoveCorrectElements();
        }

        /// <summary>
        /// Refits on control resize only in Width or Height mode. In Normal mode, which is set by
        /// ZoomIn/ZoomOut, the manual zoom is kept.
        /// </summary>
        private void CanvasImage_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            switch (currentZoomMode)
            {
                case ZoomMode.Width:
                    ZoomWidth();
                    break;
                case ZoomMode.Height:
                    ZoomHeight();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Ends whichever drag the press started. In Selection, the final rectangle is computed
        /// from the release point, converted to bitmap pixels and passed to the callback as x, y,
        /// width and height.
        /// </summary>
        void imgCurrentInvoice_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            switch (CanvasMode)
            {
                case CanvasMode.Scrolling:
                    imgCurrentInvoice.ReleaseMouseCapture();
                    imgCurrentInvoice.MouseMove -= imgCurrentInvoice_MouseMove;
                    imgCurrentInvoice.Cursor = System.Windows.Input.Cursors.Arrow;
                    break;

                case CanvasMode.Selection:
                    // A release with no recorded press, e.g. one that began outside the image,
                    // produces no selection.
                    if (initialMouse == null)
                        return;

                    imgCurrentInvoice.ReleaseMouseCapture();
                    imgCurrentInvoice.MouseMove -= Selection_MouseMove;

                    // GetSelectedRegion yields unzoomed display units and GetRealSelection
                    // rescales them to pixels, so the order of these two calls matters.
                    System.Drawing.Rectangle rect = GetSelectedRegion(e);
                    croppedRegion = GetRealSelection(rect, ImageSource);
                    if (selectionCallback != null)
                        selectionCallback(croppedRegion.X, croppedRegion.Y, croppedRegion.Width, croppedRegion.Height);

                    break;
            }
            initialMouse = null;
        }

        /// <summary>
        /// Records the press and captures the mouse so moves and the release still reach the image
        /// when the pointer leaves it.
        /// </summary>
        private void imgCurrentInvoice_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            switch (CanvasMode)
            {
                case CanvasMode.Scrolling:
                    // Removing before adding keeps a single subscription even if two presses
                    // arrive without a release. The selection handler is also dropped so only the
                    // pan handler runs.
                    imgCurrentInvoice.MouseMove -= imgCurrentInvoice_MouseMove;
                    imgCurrentInvoice.MouseMove += new MouseEventHandler(imgCurrentInvoice_MouseMove);
                    imgCurrentInvoice.MouseMove -= Selection_MouseMove;
                    imgCurrentInvoice.CaptureMouse();

                    initialScroll = new Point(viewer.HorizontalOffset, viewer.VerticalOffset);
                    initialMouse = e.GetPosition(viewer);

                    imgCurrentInvoice.Cursor = System.Windows.Input.Cursors.Hand;

                    break;

                case CanvasMode.Selection:
                    Point curMouseDownPoint = e.GetPosition(viewer);
                    // Same remove-then-add pattern for selection, detaching the pan handler so the
                    // two drags never run together.
                    imgCurrentInvoice.MouseMove -= imgCurrentInvoice_MouseMove;
                    imgCurrentInvoice.MouseMove -= Selection_MouseMove;
                    imgCurrentInvoice.MouseMove += Selection_MouseMove;
                    imgCurrentInvoice.CaptureMouse();

                    initialMouse = new Point(curMouseDownPoint.X, curMouseDownPoint.Y);
                    break;
            }
        }

        /// <summary>
        /// Pans so the content follows the pointer. Offset = initial offset + (press - current).
        /// E.g. pressed at x=100 with offset 50, pointer at x=70 gives offset 80.
        /// </summary>
        void imgCurrentInvoice_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Point curMouseInvoice = e.GetPosition(viewer);

            if (e.LeftButton == MouseButtonState.Pressed && initialMouse != null)
            {
                viewer.ScrollToHorizontalOffset(initialScroll.X + initialMouse.Value.X - curMouseInvoice.X);
                viewer.ScrollToVerticalOffset(initialScroll.Y + initialMouse.Value.Y - curMouseInvoice.Y);
            }
        }

        /// <summary>
        /// Creates the selection rectangle on the first move, then resizes and repositions it to
        /// the normalised rectangle between the press and the pointer.
        /// </summary>
        void Selection_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (selectedRegion == null)
            {
                selectedRegion = CreateCropRegion();
                canvasSurface.Children.Add(selectedRegion);
            }
            System.Drawing.Rectangle rect = GetSelectedRegion(e);
            selectedRegion.Width = rect.Width;
            selectedRegion.Height = rect.Height;

            Canvas.SetLeft(selectedRegion, rect.X);
            Canvas.SetTop(selectedRegion, rect.Y);
        }

        /// <summary>
        /// A plain Rectangle shape styled with the defaultCropperStyle resource.
        /// </summary>
        private FrameworkElement CreateCropRegion()
        {
            Rectangle rect = new Rectangle();

            if (rect != null)
                rect.Style = selectionStyle;

            return rect;
        }

        /// <summary>
        /// Throws if no press was recorded. The two corners are normalised to a top-left point and
        /// absolute size, clipped to the image's bounds in viewer coordinates, shifted by the
        /// canvas offset and divided by Zoom. E.g. press (150,120), pointer (110,200) gives
        /// (110,120,40,80). With the image covering it, a canvas offset (20,20) and Zoom 2, the
        /// result is (45,50,20,40).
        /// </summary>
        private System.Drawing.Rectangle GetSelectedRegion(System.Windows.Input.MouseEventArgs e)
        {
            if (initialMouse == null)
                throw new Exception("Initial mouse position is null");

            Point curMouseDownPoint = e.GetPosition(viewer);

            double dXSize = Math.Abs(initialMouse.Value.X - curMouseDownPoint.X);
            double dYSize = Math.Abs(initialMouse.Value.Y - curMouseDownPoint.Y);

            double dSelectedX = Math.Min(initialMouse.Value.X, curMouseDownPoint.X);
            double dSelectedY = Math.Min(initialMouse.Value.Y, curMouseDownPoint.Y);

            System.Drawing.Rectangle selectedRect = new System.Drawing.Rectangle((int)dSelectedX, (int)dSelectedY, (int)dXSize, (int)dYSize);

            // Maps the image's corners into viewer coordinates so the selection can be clipped to
            // the visible image.
            GeneralTransform xformToRoot = imgCurrentInvoice.TransformToAncestor(viewer);
            Point screenTopLeft = xformToRoot.Transform(new Point(0, 0));
            Point screenBottomRight = xformToRoot.Transform(new Point(imgCurrentInvoice.ActualWidth, imgCurrentInvoice.ActualHeight));

            System.Drawing.Rectangle imgSize = new System.Drawing.Rectangle((int)screenTopLeft.X, (int)screenTopLeft.Y, (int)(screenBottomRight.X - screenTopLeft.X), (int)(screenBottomRight.Y - screenTopLeft.Y));

            // Rectangle.Intersect returns an empty rectangle when the selection lies wholly
            // outside the image.
            System.Drawing.Rectangle theRect = System.Drawing.Rectangle.Intersect(selectedRect, imgSize);

            // Get offset between canvas coordinates and actual image coordinates
            Vector vOffset = VisualTreeHelper.GetOffset(canvasSurface);
            return new System.Drawing.Rectangle((int)((theRect.X - vOffset.X) / Zoom),
                (int)((theRect.Y - vOffset.Y) / Zoom),
                (int)(theRect.Width / Zoom),
                (int)(theRect.Height / Zoom));
        }

        /// <summary>
        /// Converts display units to pixels with PixelWidth / Width, the pixels per
        /// device-independent unit. E.g. a 300 dpi bitmap 2480 pixels wide has Width 793.6, giving
        /// scale 3.125. Sources that are not BitmapImage are returned unchanged.
        /// </summary>
        private System.Drawing.Rectangle GetRealSelection(System.Drawing.Rectangle outputRect, ImageSource source)
        {
            BitmapImage bitmap = source as BitmapImage;
            if (bitmap == null)
                return outputRect;

            double scaleWidth = bitmap.PixelWidth / bitmap.Width;
            double scaleHeight = bitmap.PixelHeight / bitmap.Height;

            return new System.Drawing.Rectangle((int)(outputRect.X * scaleWidth),
                (int)(outputRect.Y * scaleHeight),
                (int)(outputRect.Width * scaleWidth),
                (int)(outputRect.Height * scaleHeight));
        }

        

        /// <summary>
        /// The four points are added in argument order. BeginCorrectRegion passes top-left,
        /// top-right, bottom-right, bottom-left, and Correction_MouseMove and GetScaledPoints rely
        /// on those indices.
        /// </summary>
        private FrameworkElement CreateNewPolygon(double x1, double x2, double x3, double x4, double y1, double y2, double y3, double y4)
        {
            Polygon polyLeft = new Polygon();
            polyLeft.Stroke = Brushes.LightGray;
            polyLeft.Fill = Brushes.Yellow;
            polyLeft.Opacity = 0.4;
            polyLeft.HorizontalAlignment = HorizontalAlignment.Left;
            polyLeft.VerticalAlignment = VerticalAlignment.Center;

            Point p1 = new Point(x1, y1);
            Point p2 = new Point(x2, y2);
            Point p3 = new Point(x3, y3);
            Point p4 = new Point(x4, y4);

            PointCollection collection = new PointCollection();
            collection.Add(p1);
            collection.Add(p2);
            collection.Add(p3);
            collection.Add(p4);

            polyLeft.Points = collection;
            return polyLeft;
        }

        /// <summary>
        /// Tag stores the handle number, later used as the polygon vertex index. Size and stroke
        /// are divided by Zoom to stay constant on screen.
        /// </summary>
        private FrameworkElement CreateNewEllipse(int ellipseNumber)
        {
            double scaleHeight = ((BitmapImage)imgCurrentInvoice.Source).PixelHeight;
            double scaleWidth = ((BitmapImage)imgCurrentInvoice.Source).PixelWidth;

            Ellipse ellipse = new Ellipse
            {
                Tag = ellipseNumber,
                Stroke = new SolidColorBrush(new Color
                {
                    R = 0,
                    B = 0,
                    G = 0,
                    A = 1
                }),
                StrokeThickness = (Math.Min(ELLIPSE_WIDTH, ELLIPSE_HEIGHT) / 2) / Zoom,
                Fill = new SolidColorBrush(new Color
                {
                    R = 0,
                    B = 255,
                    G = 0,
                    A = 100
                }),

                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Width = ELLIPSE_WIDTH / Zoom,
                Height = ELLIPSE_HEIGHT / Zoom,
            };
            return ellipse;
        }

        /// <summary>
        /// Called on press over a handle. It shows the magnifier and records which handle and
        /// vertex the following moves should update.
        /// </summary>
        private void StartTracking(Ellipse ellipse, int nCurrentPoint, Point ptMouse)
        {
            IsMagnifierVisible = true;
            m_ellipseCurrent = ellipse;
            m_ptLastPosition = ptMouse;
            m_ndxPolyCurrent = nCurrentPoint;
        }

        /// <summary>
        /// The CanvasMode setter already removes the correction elements. The later
        /// RemoveCorrectElements call repeats this, and then ButtonEnableEvent notifies the owner.
        /// </summary>
        public void CancelCorrectionRegion()
        {
            IsMagnifierVisible = false;
            CanvasMode = CanvasMode.Scrolling;
            RemoveCorrectElements();
            ButtonEnableEvent();
        }

        /// <summary>
        /// Detaches the overlay from canvasSurface and nulls the fields, which turns off the
        /// correction paths in Correction_MouseMove and Grid_MouseMove.
        /// </summary>
        private void RemoveCorrectElements()
        {
            canvasSurface.Children.Remove(polygon);
            canvasSurface.Children.Remove(ellipse1);
            canvasSurface.Children.Remove(ellipse2);
            canvasSurface.Children.Remove(ellipse3);
            canvasSurface.Children.Remove(ellipse4);

            polygon = null;
            ellipse1 = null;
            ellipse2 = null;
            ellipse3 = null;
            ellipse4 = null;
            IsMagnifierVisible = false;
        }

        /// <summary>
        /// Places the quadrilateral and its four handles. If edge detection on StaticData.BImage
        /// completes, each corner is clamped in resized-image space and scaled to the displayed
        /// size. E.g. (50,40) in a 500x400 resized image shown at 1000x800 becomes (100,80).
        /// </summary>
        public void BeginCorrectRegion()
        {
            Cursor = Cursors.Cross;
            int ellipseNumber = 0;

            double leftUpperX;
            double leftUpperY;

            double rightUpperX;
            double rightUpperY;

            double rightLowerX;
            double rightLowerY;

            double leftLowerX;
            double leftLowerY;

            EdgeDetectionHelper ed = new EdgeDetectionHelper(StaticData.BImage);

            if (ed.IsCompleted)
            {
                Point pnt;
                pnt = CheckPointInImage(ed.LeftUpper, ed.ResizedWidth, ed.ResizedHeight, true, false, true, false); // Left Upper	
                leftUpperX = imgCurrentInvoice.ActualWidth * pnt.X / ed.ResizedWidth;
                leftUpperY = imgCurrentInvoice.ActualHeight * pnt.Y / ed.ResizedHeight;

                pnt = CheckPointInImage(ed.RightUpper, ed.ResizedWidth, ed.ResizedHeight, false, true, true, false);// Right Upper
                rightUpperX = imgCurrentInvoice.ActualWidth * pnt.X / ed.ResizedWidth;
                rightUpperY = imgCurrentInvoice.ActualHeight * pnt.Y / ed.ResizedHeight;

                pnt = CheckPointInImage(ed.RightLower, ed.ResizedWidth, ed.ResizedHeight, false, true, false, true); // Right Lower
                rightLowerX = imgCurrentInvoice.ActualWidth * pnt.X / ed.ResizedWidth;
                rightLowerY = imgCurrentInvoice.ActualHeight * pnt.Y / ed.ResizedHeight;

                pnt = CheckPointInImage(ed.LeftLower, ed.ResizedWidth, ed.ResizedHeight, true, false, false, true); // Left Lower
                leftLowerX = imgCurrentInvoice.ActualWidth * pnt.X / ed.ResizedWidth;
                leftLowerY = imgCurrentInvoice.ActualHeight * pnt.Y / ed.ResizedHeight;
            }
            else
            {
                // Fallback corners sit inset from each image edge. E.g. Zoom 2 gives an inset of
                // 30 units on every side.
                double Offset = ELLIPSE_INITIAL_POS / Zoom;
                rightUpperY = Offset;
                leftUpperY = Offset;
                leftLowerX = Offset;
                leftUpperX = Offset;

                rightUpperX = rightLowerX = imgCurrentInvoice.ActualWidth - ELLIPSE_INITIAL_POS / Zoom;
                rightLowerY = leftLowerY = imgCurrentInvoice.ActualHeight - ELLIPSE_INITIAL_POS / Zoom;
            }

            // Handles are positioned by their top-left, so subtracting the radius centres each one
            // on its corner.
            double radius = (Math.Min(ELLIPSE_WIDTH, ELLIPSE_HEIGHT) / 2) / Zoom;

            // Clears any earlier overlay before creating new elements, so repeated calls never
            // stack handles.
            RemoveCorrectElements();

            polygon = CreateNewPolygon(leftUpperX, rightUpperX, rightLowerX, leftLowerX, leftUpperY, rightUpperY, rightLowerY, leftLowerY);
            canvasSurface.Children.Add(polygon);

            ellipse1 = CreateNewEllipse(ellipseNumber++);
            canvasSurface.Children.Add(ellipse1);
            Canvas.SetTop(ellipse1, leftUpperY - radius);
            Canvas.SetLeft(ellipse1, leftUpperX - radius);

            ellipse2 = CreateNewEllipse(ellipseNumber++);
            canvasSurface.Children.Add(ellipse2);
            Canvas.SetTop(ellipse2, rightUpperY - radius);
            Canvas.SetLeft(ellipse2, rightUpperX - radius);

            ellipse3 = CreateNewEllipse(ellipseNumber++);
            canvasSurface.Children.Add(ellipse3);
            Canvas.SetTop(ellipse3, rightLowerY - radius);
            Canvas.SetLeft(ellipse3, rightLowerX - radius);

            ellipse4 = CreateNewEllipse(ellipseNumber++);
            canvasSurface.Children.Add(ellipse4);
            Canvas.SetTop(ellipse4, leftLowerY - radius);
            Canvas.SetLeft(ellipse4, leftLowerX - radius);

            // Windows NT 6.2 and later get touch handlers as well as mouse handlers. Earlier
            // versions get mouse handlers only.
            OperatingSystem theOS = Environment.OSVersion;
            if (theOS.Version >= new Version(6, 2))
            {
                AddEllipseTouchEvents();
                AddEllipseMouseEvents();
            }
            else
                AddEllipseMouseEvents();
        }

        /// <summary>
        /// Each call adds one more subscription. Handles are new on every BeginCorrectRegion run,
        /// so each gets exactly one.
        /// </summary>
        private void AddEllipseMouseEvents()
        {
            ellipse1.MouseDown += new MouseButtonEventHandler(ellipse_MouseDown);
            ellipse2.MouseDown += new MouseButtonEventHandler(ellipse_MouseDown);
            ellipse3.MouseDown += new MouseButtonEventHandler(ellipse_MouseDown);
            ellipse4.MouseDown += new MouseButtonEventHandler(ellipse_MouseDown);

            ellipse1.MouseUp += new MouseButtonEventHandler(ellipse_MouseUp);
            ellipse2.MouseUp += new MouseButtonEventHandler(ellipse_MouseUp);
            ellipse3.MouseUp += new MouseButtonEventHandler(ellipse_MouseUp);
            ellipse4.MouseUp += new MouseButtonEventHandler(ellipse_MouseUp);
        }

        private void AddEllipseTouchEvents()
        {
            ellipse1.TouchDown += new EventHandler<TouchEventArgs>(ellipse_TouchDown);
            ellipse2.TouchDown += new EventHandler<TouchEventArgs>(ellipse_TouchDown);
            ellipse3.TouchDown += new EventHandler<TouchEventArgs>(ellipse_TouchDown);
            ellipse4.TouchDown += new EventHandler<TouchEventArgs>(ellipse_TouchDown);

            ellipse1.TouchUp += new EventHandler<TouchEventArgs>(ellipse_TouchUp);
            ellipse2.TouchUp += new EventHandler<TouchEventArgs>(ellipse_TouchUp);
            ellipse3.TouchUp += new EventHandler<TouchEventArgs>(ellipse_TouchUp);
            ellipse4.TouchUp += new EventHandler<TouchEventArgs>(ellipse_TouchUp);
        }

        /// <summary>
        /// Ends the handle drag by detaching the surface-wide move handler. The handle stays where
        /// it was last moved.
        /// </summary>
        private void ellipse_MouseUp(object sender, MouseButtonEventArgs e)
        {
            canvasSurface.MouseMove -= Correction_MouseMove;

        }

        /// <summary>
        /// Stores the press position in canvasSurface coordinates, the same space
        /// Correction_MouseMove uses for its deltas. The move handler goes on the whole surface so
        /// the drag continues when the pointer slips off the handle.
        /// </summary>
        private void ellipse_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Ellipse ellipse = sender as Ellipse;
            StartTracking(ellipse, (int)ellipse.Tag, e.GetPosition(canvasSurface));
            // track mouse move over entire surface
            canvasSurface.MouseMove -= Correction_MouseMove;
            canvasSurface.MouseMove += Correction_MouseMove;

        }

        /// <summary>
        /// Touch also hooks MouseMove. It relies on the mouse events WPF promotes from unhandled
        /// touch input to move the handle.
        /// </summary>
        private void ellipse_TouchDown(object sender, TouchEventArgs e)
        {
            Ellipse ellipse = sender as Ellipse;
            StartTracking(ellipse, (int)ellipse.Tag, e.GetTouchPoint(canvasSurface).Position);
            //// track finger that's touching
            canvasSurface.MouseMove -= Correction_MouseMove;
            canvasSurface.MouseMove += Correction_MouseMove;
        }

        private void ellipse_TouchUp(object sender, TouchEventArgs e)
        {
            canvasSurface.MouseMove -= Correction_MouseMove;
        }

        /// <summary>
        /// Moves the grabbed handle by the pointer delta since the last move, then replaces its
        /// polygon vertex with the handle's centre. E.g. at Zoom 1, a handle at left 90, top 90
        /// with last position (120,120) and pointer (130,125) moves to (100,95), and the vertex
        /// becomes (130,125).
        /// </summary>
        private void Correction_MouseMove(object sender, MouseEventArgs e)
        {
            if (polygon != null && m_ellipseCurrent != null)
            {
                Point ptMouse = e.GetPosition(canvasSurface);
                // The pointer is clamped to the image before the delta is computed and stored.
                // Moving past an edge therefore adds no further offset, and the handle stops at
                // the edge.
                if (ptMouse.X < 0) ptMouse.X = 0;
                if (ptMouse.X > imgCurrentInvoice.ActualWidth) ptMouse.X = imgCurrentInvoice.ActualWidth;
                if (ptMouse.Y < 0) ptMouse.Y = 0;
                if (ptMouse.Y > imgCurrentInvoice.ActualHeight) ptMouse.Y = imgCurrentInvoice.ActualHeight;

                double xOffset = ptMouse.X - m_ptLastPosition.X;
                double yOffset = ptMouse.Y - m_ptLastPosition.Y;

                double xEllipse = (double)m_ellipseCurrent.GetValue(Canvas.LeftProperty);
                double yEllipse = (double)m_ellipseCurrent.GetValue(Canvas.TopProperty);
                m_ellipseCurrent.SetValue(Canvas.LeftProperty, xEllipse + xOffset);
                m_ellipseCurrent.SetValue(Canvas.TopProperty, yEllipse + yOffset);
                m_ptLastPosition = ptMouse;

                //potential changes to existing points
                Point ptChanged = new Point(xEllipse + xOffset + ELLIPSE_WIDTH / 2 / Zoom, yEllipse + yOffset + ELLIPSE_HEIGHT / 2 / Zoom); //the canvas relative to ellipse topleft points
                // The vertex is clamped separately so the polygon never leaves the image, even if
                // the handle's stored position drifted.
                if (ptChanged.X < 0) ptChanged.X = 0;
                if (ptChanged.X > imgCurrentInvoice.ActualWidth) ptChanged.X = imgCurrentInvoice.ActualWidth;
                if (ptChanged.Y < 0) ptChanged.Y = 0;
                if (ptChanged.Y > imgCurrentInvoice.ActualHeight) ptChanged.Y = imgCurrentInvoice.ActualHeight;
                ((Polygon)polygon).Points.RemoveAt(m_ndxPolyCurrent);
                ((Polygon)polygon).Points.Insert(m_ndxPolyCurrent, ptChanged);

            }
        }

        /// <summary>
        /// Flags name the sides a corner borders. For a left or upper corner, an out-of-range X or
        /// Y becomes 0. For a right or lower corner, it becomes width or height. E.g. right-lower
        /// (700,-3) in 640x600 becomes (640,600).
        /// </summary>
        private Point CheckPointInImage(Point pt, double width, double height, bool isLeftMiddle, bool isRightMiddle, bool isUpMiddle, bool isLowMiddle)
        {
            Point ptChanged = pt;

            if (isLeftMiddle)
            {
                if (ptChanged.X < 0)
                    ptChanged.X = 0;

                if (ptChanged.X > width)
                    ptChanged.X = 0;
            }

            if (isRightMiddle)
            {
                if (ptChanged.X < 0)
                    ptChanged.X = width;

                if (ptChanged.X > width)
                    ptChanged.X = width;
            }

            if (isUpMiddle)
            {
                if (ptChanged.Y < 0)
                    ptChanged.Y = 0;

                if (ptChanged.Y > height)
                    ptChanged.Y = 0;
            }

            if (isLowMiddle)
            {
                if (ptChanged.Y < 0)
                    ptChanged.Y = height;

                if (ptChanged.Y > height)
                    ptChanged.Y = height;
            }

            if (!isLeftMiddle && !isRightMiddle && !isUpMiddle && !isLowMiddle)
            {
                if (pt.X < 0)
                    pt.X = 0;

                if (pt.X > width)
                    pt.X = width;

                if (pt.Y < 0)
                    pt.Y = 0;

                if (pt.Y > height)
                    pt.Y = height;
            }

            return ptChanged;
        }

        /// <summary>
        /// Requires an active polygon. It returns its four vertices in bitmap pixel coordinates, in
        /// index order 0 to 3: top-left, top-right, bottom-right, bottom-left.
        /// </summary>
        public void GetScaledPoints(out Point ptTL, out Point ptTR, out Point ptBR, out Point ptBL)
        {
            //bottom or top part of the image may be empty, but image source has h/w percentage

            dImgX = (canvasSurface.ActualWidth - imgCurrentInvoice.ActualWidth) / 2;
            dImgY = (canvasSurface.ActualHeight - imgCurrentInvoice.ActualHeight) / 2;

            double actualImgHeight = ((BitmapImage)imgCurrentInvoice.Source).PixelHeight;
            double actualImgWidth = ((BitmapImage)imgCurrentInvoice.Source).PixelWidth;

            ptTL = ComputePoint(((Polygon)polygon).Points[0], dImgX, dImgY, actualImgHeight, actualImgWidth);
            ptTR = ComputePoint(((Polygon)polygon).Points[1], dImgX, dImgY, actualImgHeight, actualImgWidth);
            ptBR = ComputePoint(((Polygon)polygon).Points[2], dImgX, dImgY, actualImgHeight, actualImgWidth);
            ptBL = ComputePoint(((Polygon)polygon).Points[3], dImgX, dImgY, actualImgHeight, actualImgWidth);
        }

        /// <summary>
        /// Removes the centring offset and scales from displayed units to pixels. E.g. vertex
        /// (130,125), offset (0,0), image shown at 400x300, bitmap 2000x1500 gives (650,625).
        /// </summary>
        private Point ComputePoint(Point ptPoly, double dImgX, double dImgY, double dImgH, double dImgW)
        {
            return new Point{
                X = (ptPoly.X - dImgX) * dImgW / imgCurrentInvoice.ActualWidth,
                Y = (ptPoly.Y - dImgY) * dImgH / imgCurrentInvoice.ActualHeight
            };
        }

        /// <summary>
        /// Subscribes the scroll handler once via remove-then-add. It then binds the viewer's
        /// vertical scrollbar and the image source to this control's properties, the source one-way
        /// only.
        /// </summary>
        private void SetBindings()
        {
            viewer.ScrollChanged -= viewer_ScrollChanged;
            viewer.ScrollChanged += viewer_ScrollChanged;

            viewer.SetBinding(ScrollViewer.VerticalScrollBarVisibilityProperty, BindingHelper.CreateBinding(this, "VerticalScrollBarVisibility"));
            imgCurrentInvoice.SetBinding(Image.SourceProperty, BindingHelper.CreateBinding(this, "ImageSource", null, BindingMode.OneWay));
        }

        public event EventHandler<ScrollChangedEventArgs> ScrollChanged;

        /// <summary>
        /// Re-raises the inner viewer's scroll events with this control as sender.
        /// </summary>
        void viewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (ScrollChanged != null)
                ScrollChanged(this, e);
        }

        /// <summary>
        /// Tears down every interaction: both move handlers, selection mode, the callback and the
        /// rectangle. It then runs CancelCorrectionRegion, which raises ButtonEnableEvent.
        /// </summary>
        private void btnCancelCrop_Click(object sender, RoutedEventArgs e)
        {
            imgCurrentInvoice.MouseMove -= Selection_MouseMove;
            canvasSurface.MouseMove -= Correction_MouseMove;
            CanvasMode = CanvasMode.Scrolling;
            selectionCallback = null;
            canvasSurface.Children.Remove(selectedRegion);
            selectedRegion = null;
            CancelCorrectionRegion();
        }

        public ScrollBarVisibility VerticalScrollBarVisibility
        {
            get
            {
                return (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty);
            }
            set
            {
                SetValue(VerticalScrollBarVisibilityProperty, value);
            }
        }

        /// <summary>
        /// Receives the pixel-space selection on mouse release. Set by BeginSelectRegion and
        /// cleared by both cancel paths.
        /// </summary>
        private SizeSelectionDelegate selectionCallback = null;

        /// <summary>
        /// Switching the mode first clears any leftover rectangle or correction overlay before the
        /// new callback is stored.
        /// </summary>
        public void BeginSelectRegion(SizeSelectionDelegate callback)
        {
            CanvasMode = CanvasMode.Selection;
            selectionCallback = callback;
        }

        public void CancelSelectRegion()
        {
            CanvasMode = CanvasMode.Scrolling;
            selectionCallback = null;
            canvasSurface.Children.Remove(selectedRegion);
            selectedRegion = null;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Static change callback for ImageSource. Freezing makes the bitmap read-only and usable
        /// across threads. The zoom is then refitted from the new bitmap's own size, because the
        /// image element may not have been laid out yet.
        /// </summary>
        private static void OnCurrentPageChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            BitmapImage bitmapImage = args.NewValue as BitmapImage;
            if (bitmapImage == null)
                return;

            if (bitmapImage.CanFreeze && !bitmapImage.IsFrozen)
                bitmapImage.Freeze();

            CanvasImage canvasImage = obj as CanvasImage;
            if (canvasImage == null)
                return;

            switch (canvasImage.CurrentZoomMode)
            {
                case ZoomMode.Width:
                    canvasImage.ZoomWidth(bitmapImage.Width);
                    break;
                case ZoomMode.Height:
                    canvasImage.ZoomSize(bitmapImage.Width, bitmapImage.Height);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Reaches the scroll viewer as the grandparent of canvasSurface. If the parent is not a
        /// Grid, the `as` yields null and the access throws.
        /// </summary>
        private ScrollViewer Viewer
        {
            get
            {
                 return (canvasSurface.Parent as Grid).Parent as ScrollViewer;
            }
        }

        /// <summary>
        /// Width in device-independent units, or 0 with no source, which makes the fit methods
        /// return without zooming.
        /// </summary>
        private double ImageWidth
        {
            get
            {
                if (imgCurrentInvoice.Source != null)
                    return ((BitmapImage)imgCurrentInvoice.Source).Width;
                else
                    return 0;
            }
        }

        private double ImageHeight
        {
            get
            {
                
                if (imgCurrentInvoice.Source != null)
                    return ((BitmapImage)imgCurrentInvoice.Source).Height;
                return 0;
            }
        }

        /// <summary>
        /// Switches to Normal so resizes stop refitting. The zoom grows by 1.4 only while below 10,
        /// so the largest reachable value is under 14, e.g. 8 becomes 11.2 and then stops.
        /// </summary>
        public void ZoomIn()
        {
            currentZoomMode = ZoomMode.Normal;
            if (Zoom < 10)
                Zoom *= 1.4;
        }

        public void ZoomOut()
        {
            currentZoomMode = ZoomMode.Normal;
            // Divides by 1.4 only while above 0.1, so zoom can drop to about 0.071 but no further.
            if (Zoom > .1)
                Zoom = Zoom  *(1/ 1.4) ;
        }

        public void ZoomSize()
        {
            ZoomSize(ImageWidth, ImageHeight);
        }

        /// <summary>
        /// Fits the whole image inside the viewer minus margins, using the smaller axis scale. E.g.
        /// viewer 880x680 and image 400x500 give min(2, 1.2) = 1.2. The mode becomes Height even
        /// when the early return skips the zoom change.
        /// </summary>
        public void ZoomSize(double width, double height)
        {
            currentZoomMode = ZoomMode.Height;
            //if BitmapImage is not ready , to prevent divided by 0.
            if (width == 0 || height == 0)
                return;

            double scaleWidth = (Viewer.ActualWidth - IMAGE_MARGIN_WIDTH*2) / width;
            double scaleHeight = (Viewer.ActualHeight - IMAGE_MARGIN_HEIGHT*2) / height;

            Zoom = Math.Min(scaleWidth, scaleHeight);
        }
        /// <summary>
        /// Fits width only, so tall images scroll vertically. Unlike ZoomSize, the mode stays
        /// unchanged when the width is 0.
        /// </summary>
        private void ZoomWidth(double width)
        {
            if (width == 0)
                return;
            currentZoomMode = ZoomMode.Width;
            double scaleWidth = (Viewer.ActualWidth - IMAGE_MARGIN_WIDTH * 2) / width;

            Zoom = scaleWidth;
        }

        public void ZoomWidth()
        {
            ZoomWidth(ImageWidth);
        }

        /// <summary>
        /// Height mode uses the same whole-image fit as ZoomSize.
        /// </summary>
        public void ZoomHeight()
        {
            ZoomSize();
        }

        /// <summary>
        /// Zooming is always reported as available. Limits are enforced inside ZoomIn and ZoomOut.
        /// </summary>
        public bool CanZoomIn()
        {
            return true;
        }

        public bool CanZoomOut()
        {
            return true;
        }

        public bool CanZoomWidth()
        {
            return true;
        }

        public bool CanZoomHeight()
        {
            return true;
        }

        /// <summary>
        /// Infinite or NaN values are ignored, leaving the previous zoom in place.
        /// </summary>
        public double Zoom
        {
            get { return (double)this.GetValue(ZoomProperty); }
            set
            {
                if (double.IsInfinity(value) || double.IsNaN(value)) return;
                SetValue(ZoomProperty, value);
            }
        }
        public static DependencyProperty ZoomProperty = DependencyProperty.Register("Zoom", typeof(double), typeof(CanvasImage));

        /// <summary>
        /// While a handle is being dragged, leaving the image by more than 30 units on any side
        /// stops the drag. The handle stays at its last position.
        /// </summary>
        private void Grid_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (polygon != null && m_ellipseCurrent != null)
            {
                Point ptMouse = e.GetPosition(imgCurrentInvoice);
                if (ptMouse.X < -30 || ptMouse.Y < -30 || ptMouse.X > imgCurrentInvoice.ActualWidth + 30 || ptMouse.Y > imgCurrentInvoice.ActualHeight + 30)
                {
                    canvasSurface.MouseMove -= Correction_MouseMove;
                }
            }
        }

        /// <summary>
        /// Centres the magnifier's viewbox on the pointer within LayoutRoot. Rect is a value type,
        /// so the edited copy must be assigned back to the brush.
        /// </summary>
        private void UserControl_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            
            var brush = (VisualBrush)this.magnifierEllipse.Fill;
            var p = e.MouseDevice.GetPosition(this.LayoutRoot);
            var r = brush.Viewbox;

            var xviewb = r.Width / 2.0;
            var yviewb = r.Height / 2.0;
            r.X = p.X - xviewb;
            r.Y = p.Y - yviewb;
            brush.Viewbox = r;
        }

        
    }
}
