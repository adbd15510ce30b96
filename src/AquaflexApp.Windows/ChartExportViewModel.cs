/*
 * Dialog model for exporting the chart to CSV. It starts from the chart's date range and the saved
 * export options, and on save asks for a file path and writes the export through
 * ChartModel.ExportChartToStream. The options are stored back to the Windows app settings on every
 * save attempt, even when the file dialog is cancelled.
 */
using Microsoft.Win32;
using Velsavel.Products.AquaflexApp.Models;
using Velsavel.Products.AquaflexApp.Windows;
using System;
using System.Globalization;
using System.IO;
using System.Windows.Media.Imaging;

namespace Velsavel.Products.AquaflexApp.Windows
{
    public class ChartExportViewModel : ObservableObject, IDialogWindowModel
    {
        ChartModel chartModel;

        public DateTime Min { get; set; }

        public DateTime Max { get; set; }

        public DateTime From { get; set; }

        DateTime to;

        /// <summary>A day picked in the dialog (its midnight) means to the end of that day; the default is the chart's To.</summary>
        public DateTime To { get { return to; } set { to = value.TimeOfDay == TimeSpan.Zero ? value.AddDays(1).AddSeconds(-1) : value; } }

        public bool ExportOptionIncludeSiteDetailsRow { get; set; }

        public bool ExportOptionIncludeSensorUIDHeadings { get; set; }

        public bool ExportOptionIncludeSensorUIDRow { get; set; }

        public BitmapImage CsvIconSource { get; protected set; }

        public BitmapImage EmailIconSource { get; protected set; }

        public ChartExportViewModel(ChartModel model)
        {
            chartModel = model;
            From = chartModel.From;
            // Assigned to the field, bypassing the setter, so a chart To at exactly midnight is
            // kept as is rather than extended to the day's end.
            to = chartModel.To;

            Min = new DateTime(2000, 01, 01);
            // Max is fixed when the dialog model is created and does not advance while it stays
            // open.
            Max = DateTime.Now;

            ExportOptionIncludeSiteDetailsRow = App.Current.WindowsAppSettings.ExportOptionIncludeSiteDetailsRow;
            ExportOptionIncludeSensorUIDHeadings = App.Current.WindowsAppSettings.ExportOptionIncludeSensorUIDHeadings;
            ExportOptionIncludeSensorUIDRow = App.Current.WindowsAppSettings.ExportOptionIncludeSensorUIDRow;

            CsvIconSource = Loaders.LoadEmbeddedImageFromVelsavelLib(typeof(ChartExportView), "Velsavel.Products.AquaflexApp.Windows.Images.IconFileDark.png");
            EmailIconSource = Loaders.LoadEmbeddedImageFromVelsavelLib(typeof(ChartExportView), "Velsavel.Products.AquaflexApp.Windows.Images.IconEmailDark.png");
        }

		public bool SaveCSV()
		{
            var dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.Filter = "CSV files (*.csv)|*.csv";
            // The dialog starts in the user's Personal folder and suggests the profile name plus
            // .csv.
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            dlg.FileName = chartModel.Profile.Name + ".csv";
            bool? result = dlg.ShowDialog();

            if (result == true)
            {
				// FileMode.Create replaces an existing file of the same name.
				using (var stream = new FileStream(dlg.FileName, FileMode.Create, FileAccess.Write))
				{
					chartModel.ExportChartToStream(stream, From, To, CultureInfo.CurrentCulture, ExportOptionIncludeSiteDetailsRow, ExportOptionIncludeSensorUIDHeadings, ExportOptionIncludeSensorUIDRow);
				}
				return true;
            }
			return false;
        }

		/// <summary>
		/// Returns false when the file dialog is cancelled, which keeps the export dialog open
		/// through ChartExportView.Save_Click; the options are saved either way.
		/// </summary>
		public bool OnSave()
		{
			var toReturn = SaveCSV();

			App.Current.WindowsAppSettings.ExportOptionIncludeSiteDetailsRow = ExportOptionIncludeSiteDetailsRow;
			App.Current.WindowsAppSettings.ExportOptionIncludeSensorUIDHeadings = ExportOptionIncludeSensorUIDHeadings;
			App.Current.WindowsAppSettings.ExportOptionIncludeSensorUIDRow = ExportOptionIncludeSensorUIDRow;
			App.Current.WindowsAppSettings.Save();

			return toReturn;
		}

		/// <summary>
		/// Cancelling never blocks the dialog from closing.
		/// </summary>
		public bool OnCancel()
		{
			return true;
		}
	}
}
