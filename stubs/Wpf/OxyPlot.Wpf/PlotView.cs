// Stands in for OxyPlot.Wpf's PlotView (the OxyPlot WPF renderer, not served): shows its Model as a picture that
// OxyPlot.SkiaSharp's PngExporter draws at the control's size, redrawn when the model is invalidated, and hands the
// mouse input to its Controller (a PlotController when none is set).
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OxyPlot.Wpf
{
    public class PlotView : Control, IPlotView
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register("Model", typeof(PlotModel), typeof(PlotView),
            new PropertyMetadata(null, (d, e) => ((PlotView)d).OnModelChanged((PlotModel)e.OldValue)));

        public static readonly DependencyProperty ControllerProperty = DependencyProperty.Register("Controller", typeof(IPlotController), typeof(PlotView));

        readonly IPlotController defaultController = new PlotController();
        TrackerHitResult tracker;
        OxyRect? zoomRectangle;
        BitmapImage picture;
        bool pictureOutdated = true;

        public PlotView()
        {
            Focusable = true;
            Loaded += (s, e) => Attach();
            Unloaded += (s, e) => Detach(Model);
        }

        public PlotModel Model
        {
            get { return (PlotModel)GetValue(ModelProperty); }
            set { SetValue(ModelProperty, value); }
        }

        public IPlotController Controller
        {
            get { return (IPlotController)GetValue(ControllerProperty); }
            set { SetValue(ControllerProperty, value); }
        }

        public PlotModel ActualModel { get { return Model; } }

        Model IView.ActualModel { get { return Model; } }

        public IController ActualController { get { return Controller ?? defaultController; } }

        public OxyRect ClientArea { get { return new OxyRect(0, 0, ActualWidth, ActualHeight); } }

        void OnModelChanged(PlotModel oldModel)
        {
            Detach(oldModel);
            if (IsLoaded)
                Attach();
            InvalidatePlot(true);
        }

        // A model is shown by one view at a time: the view that shows it takes it over.
        void Attach()
        {
            // Detaching first lets a model move to this view, where OxyPlot's PlotView passes the
            // model to AttachPlotView, which throws while the model is still shown by another
            // view.
            if (Model != null && Model.PlotView != this)
            {
                ((IPlotModel)Model).AttachPlotView(null);
                ((IPlotModel)Model).AttachPlotView(this);
            }
        }

        void Detach(PlotModel model)
        {
            if (model != null && model.PlotView == this)
                ((IPlotModel)model).AttachPlotView(null);
        }

        /// <summary>
        /// updateData is ignored in this stub, where OxyPlot's PlotView passes it on to the model's
        /// update before redrawing.
        /// </summary>
        public void InvalidatePlot(bool updateData = true)
        {
            pictureOutdated = true;
            Dispatcher.BeginInvoke(new Action(InvalidateVisual));
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            pictureOutdated = true;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var bounds = new Rect(0, 0, ActualWidth, ActualHeight);
            drawingContext.DrawRectangle(Brushes.Transparent, null, bounds);
            var model = Model;
            if (model == null || (int)ActualWidth < 1 || (int)ActualHeight < 1)
                return;

            // The whole model is drawn as one bitmap, re-exported only when outdated, where
            // OxyPlot's PlotView draws each plot element on a canvas.
            if (pictureOutdated || picture == null)
            {
                var dpi = VisualTreeHelper.GetDpi(this);
                picture = RenderToBitmap(model, (int)(ActualWidth * dpi.DpiScaleX), (int)(ActualHeight * dpi.DpiScaleY), dpi.PixelsPerInchX);
                pictureOutdated = false;
            }
            drawingContext.DrawImage(picture, bounds);

            if (zoomRectangle.HasValue)
            {
                var r = zoomRectangle.Value;
                drawingContext.DrawRectangle(new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0x00)), new Pen(Brushes.Black, 1), new Rect(r.Left, r.Top, r.Width, r.Height));
            }

            if (tracker != null && !string.IsNullOrEmpty(tracker.Text))
            {
                var text = new FormattedText(tracker.Text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), 12, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                var at = new Point(Math.Min(tracker.Position.X + 8, ActualWidth - text.Width - 4), Math.Max(tracker.Position.Y - text.Height - 8, 0));
                drawingContext.DrawRectangle(Brushes.LightYellow, new Pen(Brushes.Black, 1), new Rect(at.X - 3, at.Y - 2, text.Width + 6, text.Height + 4));
                drawingContext.DrawText(text, at);
            }
        }

        /// <summary>The model drawn by OxyPlot.SkiaSharp's PngExporter at the given size in pixels, laid out in 1/96 inch units at that dpi.</summary>
        internal static BitmapImage RenderToBitmap(IPlotModel model, int width, int height, double dpi)
        {
            using (var stream = new MemoryStream())
            {
                lock (((Model)model).SyncRoot)
                {
                    new OxyPlot.SkiaSharp.PngExporter { Width = width, Height = height, Dpi = (float)dpi }.Export(model, stream);
                }
                stream.Position = 0;
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.StreamSource = stream;
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
        }

        public void ShowTracker(TrackerHitResult trackerHitResult)
        {
            tracker = trackerHitResult;
            InvalidateVisual();
        }

        public void HideTracker()
        {
            tracker = null;
            InvalidateVisual();
        }

        public void ShowZoomRectangle(OxyRect rectangle)
        {
            zoomRectangle = rectangle;
            InvalidateVisual();
        }

        public void HideZoomRectangle()
        {
            zoomRectangle = null;
            InvalidateVisual();
        }

        public void SetClipboardText(string text)
        {
            Clipboard.SetText(text);
        }

        public void SetCursorType(CursorType cursorType)
        {
            switch (cursorType)
            {
                case CursorType.Pan: Cursor = Cursors.Hand; break;
                case CursorType.ZoomRectangle: Cursor = Cursors.SizeNWSE; break;
                case CursorType.ZoomHorizontal: Cursor = Cursors.SizeWE; break;
                case CursorType.ZoomVertical: Cursor = Cursors.SizeNS; break;
                default: Cursor = Cursors.Arrow; break;
            }
        }

        static OxyModifierKeys ModifierKeys()
        {
            var keys = OxyModifierKeys.None;
            if ((Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0) keys |= OxyModifierKeys.Shift;
            if ((Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0) keys |= OxyModifierKeys.Control;
            if ((Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Alt) != 0) keys |= OxyModifierKeys.Alt;
            return keys;
        }

        ScreenPoint Position(MouseEventArgs e)
        {
            var p = e.GetPosition(this);
            return new ScreenPoint(p.X, p.Y);
        }

        OxyMouseEventArgs MouseArgs(MouseEventArgs e)
        {
            return new OxyMouseEventArgs { Position = Position(e), ModifierKeys = ModifierKeys() };
        }

        static OxyMouseButton Button(MouseButton button)
        {
            switch (button)
            {
                case MouseButton.Left: return OxyMouseButton.Left;
                case MouseButton.Middle: return OxyMouseButton.Middle;
                case MouseButton.Right: return OxyMouseButton.Right;
                case MouseButton.XButton1: return OxyMouseButton.XButton1;
                default: return OxyMouseButton.XButton2;
            }
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Handled)
                return;
            Focus();
            CaptureMouse();
            e.Handled = ActualController.HandleMouseDown(this, new OxyMouseDownEventArgs
            {
                ChangedButton = Button(e.ChangedButton),
                ClickCount = e.ClickCount,
                Position = Position(e),
                ModifierKeys = ModifierKeys()
            });
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!e.Handled)
                e.Handled = ActualController.HandleMouseMove(this, MouseArgs(e));
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Handled)
                return;
            ReleaseMouseCapture();
            e.Handled = ActualController.HandleMouseUp(this, MouseArgs(e));
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            if (!e.Handled)
                e.Handled = ActualController.HandleMouseWheel(this, new OxyMouseWheelEventArgs { Delta = e.Delta, Position = Position(e), ModifierKeys = ModifierKeys() });
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            if (!e.Handled)
                e.Handled = ActualController.HandleMouseEnter(this, MouseArgs(e));
        }

        /// <summary>
        /// Only mouse input reaches the controller in this stub, where OxyPlot's PlotView also
        /// hands key presses to its controller.
        /// </summary>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            if (!e.Handled)
                e.Handled = ActualController.HandleMouseLeave(this, MouseArgs(e));
        }
    }
}
