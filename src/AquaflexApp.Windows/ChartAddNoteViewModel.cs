/*
 * Holds the fields of a chart note being entered; IsValid is the only logic.
 */
using Velsavel.Data;

namespace Velsavel.Products.AquaflexApp.Windows
{
    public partial class ChartAddNoteViewModel : ObservableObject, IDialogWindowModel
    {
        public int? Id { get; set; }
        public int? SensorId { get; set; }
        public int DataIndex { get; set; }
        public string NoteText { get; set; }
        public int Timestamp { get; set; }
        public double YPosition { get; set; }

        /// <summary>
        /// Only NoteText is checked: null, empty or whitespace-only text fails, and no other field
        /// matters.
        /// </summary>
        public bool IsValid()
        {
            var valid = true;

            if (string.IsNullOrWhiteSpace(NoteText))
                valid = false;

            return valid;
        }
    }
}
