using System;

namespace Velsavel.Windows.Aquaflex.Tables
{
    /// <summary>
    /// A note on a location's readings at Date (local time).
    /// </summary>
    public class tblXAxisAnnotations
    {
        public int LOCATION_ID { get; set; }
        /// <summary>
        /// Local time, unlike the app's reading times, which are kept in UTC.
        /// </summary>
        public DateTime Date { get; set; }
        public string Text { get; set; }
    }
}
