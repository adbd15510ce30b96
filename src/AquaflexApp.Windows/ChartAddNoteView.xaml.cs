/*
 * Code-behind for a note-entry control shown inside a window: Save closes the host window with
 * DialogResult true, and Cancel closes it without setting a result.
 */
using System.Windows;
using System.Windows.Controls;

namespace Velsavel.Products.AquaflexApp.Windows
{
    public partial class ChartAddNoteView : UserControl
    {
        public ChartAddNoteView()
        {
            InitializeComponent();
        }

        void Save_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);

            // Setting DialogResult decides what the caller of ShowDialog receives.
            window.DialogResult = true;
            window.Close();
        }

        void Cancel_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            window.Close();
        }
    }
}
