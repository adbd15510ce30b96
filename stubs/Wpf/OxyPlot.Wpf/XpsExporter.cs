// Stands in for OxyPlot.Wpf's XpsExporter (the OxyPlot WPF renderer, not served): Print asks for a printer and prints
// the model as the picture PlotView shows, at Width x Height (the printable area where they are NaN).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OxyPlot.Wpf
{
    public class XpsExporter
    {
        public double Width { get; set; }

        public double Height { get; set; }

        public void Print(IPlotModel model)
        {
            var dialog = new PrintDialog();
            if (dialog.ShowDialog() != true)
                return;

            var width = double.IsNaN(Width) ? dialog.PrintableAreaWidth : Width;
            var height = double.IsNaN(Height) ? dialog.PrintableAreaHeight : Height;
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                context.DrawImage(PlotView.RenderToBitmap(model, (int)(width * 300 / 96), (int)(height * 300 / 96), 300), new Rect(0, 0, width, height));
            }
            dialog.PrintVisual(visual, (model as PlotModel)?.Title ?? "Chart");
            // The model was laid out at the page's size: the view lays it out again at its own, where the mouse hits.
            (model as PlotModel)?.PlotView?.InvalidatePlot(false);
        }
    }
}
