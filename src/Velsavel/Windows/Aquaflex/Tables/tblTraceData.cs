using System.Collections.Generic;

namespace Velsavel.Windows.Aquaflex.Tables
{
    /// <summary>
    /// A location shown on a chart, with which of its values (tblLocationData VALUE_1, VALUE_2) the chart shows.
    /// </summary>
    public class tblTraceData
    {
        public int GRAPH_ID { get; set; }
        public int LOCATION_ID { get; set; }
        public bool SHOW_VALUE_1 { get; set; }
        public bool SHOW_VALUE_2 { get; set; }

        /// <summary>The DataIndex of each shown value: VALUE_1 (moisture, rainfall) 0, VALUE_2 (temperature) 1.</summary>
        public IEnumerable<int> GetDataIndices()
        {
            var indices = new List<int>();
            if (SHOW_VALUE_1)
                indices.Add(0);
            if (SHOW_VALUE_2)
                indices.Add(1);
            return indices;
        }
    }
}
