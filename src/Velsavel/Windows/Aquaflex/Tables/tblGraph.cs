namespace Velsavel.Windows.Aquaflex.Tables
{
    /// <summary>
    /// A chart of the Data Manager: its name and x-axis range as OLE dates.
    /// </summary>
    public class tblGraph
    {
        public int GRAPH_ID { get; set; }
        public string NAME { get; set; }
        public double MIN_X { get; set; }
        public double MAX_X { get; set; }
    }
}
