/*
 * Rebuilds sensors and their readings from an exported chart CSV in two passes over one stream.
 * The constructor reads only the header records, makes a SensorProfile for each distinct UID and a
 * ValueColumn for each recognised value heading, and counts the records it used in headerRecords.
 * GetSensorsData then rereads the stream, skips that many records and turns each data row into
 * readings through those columns. Both passes use the culture captured at construction for the
 * separator and for numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Velsavel.Data;
using Velsavel.Data.Types;

namespace Velsavel.Windows.Aquaflex
{
    /// <summary>
    /// Reads back a chart written by ChartModel.ExportChartToStream in the current culture: an optional site row (first cell "Chart"),
    /// the heading row "Date", headings "&lt;name&gt; &lt;value&gt; (&lt;unit&gt;) &lt;data type&gt;[:&lt;tag&gt;] [&lt;uid&gt;]", an optional row "UID", then a row a time.
    /// A value column whose UID is in its heading or in the UID row belongs to that sensor; one without a UID is not a sensor.
    /// </summary>
    public class CSVImport
    {
        /// <summary>
        /// Prefixed to the heading's type to form the full name that GetDataType looks up, e.g.
        /// "AquaflexData" becomes "Velsavel.Data.Types.AquaflexData".
        /// </summary>
        const string DataTypeNamespace = "Velsavel.Data.Types.";
        const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// For "North paddock Moisture (%) AquaflexData [ABC123]" this gives name "North paddock",
        /// value "Moisture", unit "%", type "AquaflexData" and uid "ABC123". The name is optional,
        /// and the value and type hold no spaces.
        /// </summary>
        static readonly Regex HeadingPattern = new Regex(@"^(?:(?<name>.*) )?(?<value>\S+) \((?<unit>[^()]*)\) (?<type>\S+)(?: \[(?<uid>[^\]]*)\])?$");

        class Record
        {
            public int Line;
            public string[] Cells;
        }

        class ValueColumn
        {
            public int Index;
            public SensorProfile Profile;
            public string Unit;
            public Action<ISensorData, double> SetValue;
        }

        readonly string fileName;
        readonly CultureInfo culture;
        readonly List<ValueColumn> columns = new List<ValueColumn>();
        /// <summary>
        /// The site, heading and UID records read as header; GetSensorsData skips this many.
        /// </summary>
        readonly int headerRecords;

        public List<SensorProfile> Sensors { get; private set; }

        public CSVImport(Stream stream, string fileName)
        {
            this.fileName = fileName;
            culture = CultureInfo.CurrentCulture;
            Sensors = new List<SensorProfile>();

            string[] headings = null;
            string[] uids = null;
            // Only the first records are read: the loop stops at the record after the headings,
            // and leaving the foreach disposes the reader while the stream stays open.
            foreach (var record in ReadRecords(stream))
            {
                if (headings == null)
                {
                    headerRecords++;
                    // A "Chart" site row is counted but skipped, so the next record is taken as
                    // the headings whatever its first cell holds.
                    if (record.Cells[0] != "Chart")
                        headings = record.Cells;
                    continue;
                }

                if (record.Cells[0] == "UID")
                {
                    headerRecords++;
                    uids = record.Cells;
                }
                // A record after the headings that is not a UID row is data, so it is left
                // uncounted for GetSensorsData to read.
                break;
            }

            if (headings == null)
                return;

            for (int i = 1; i < headings.Length; i++)
            {
                var match = HeadingPattern.Match(headings[i]);
                if (!match.Success)
                    continue;

                var uid = match.Groups["uid"].Success ? match.Groups["uid"].Value : (uids != null && i < uids.Length ? uids[i] : null);
                if (string.IsNullOrWhiteSpace(uid))
                    continue;

                // Columns with the same UID share one profile, e.g. an Aquaflex sensor's Moisture
                // and Temperature columns; the profile's name and type come from the first such
                // column.
                var profile = Sensors.FirstOrDefault(q => q.Uid == uid);
                if (profile == null)
                {
                    // Split at the first colon only: "DepthData:raingaugemanual" gives the type
                    // DepthData and the tag raingaugemanual.
                    var type = match.Groups["type"].Value.Split(new[] { ':' }, 2);
                    profile = new SensorProfile
                    {
                        Uid = uid,
                        Name = match.Groups["name"].Value,
                        DataType = DataTypeNamespace + type[0],
                        DataTypeTag = type.Length > 1 ? type[1] : null
                    };

                    // A type not found in the assembly drops the column without adding the
                    // profile, so a later column with the same UID tries again with its own type.
                    if (profile.GetDataType() == null)
                        continue;

                    Sensors.Add(profile);
                }

                // A profile whose value name has no setter stays in Sensors but gets no column, so
                // it gets no readings.
                var setValue = ValueSetter(profile.GetDataType(), match.Groups["value"].Value);
                if (setValue != null)
                    columns.Add(new ValueColumn { Index = i, Profile = profile, Unit = match.Groups["unit"].Value, SetValue = setValue });
            }
        }

        /// <summary>
        /// The readings of each of Sensors in time order, in stored units (rain in metres, temperature in °C); reads the stream from its start.
        /// </summary>
        public SensorDataCollection GetSensorsData(Stream stream)
        {
            // The constructor's StreamReader reads ahead into its buffer, so the position is past
            // the header; rewinding lets Skip count records from the start.
            if (stream.CanSeek)
                stream.Position = 0;

            var data = new SensorDataCollection();
            foreach (var sensor in Sensors)
                data[sensor] = new List<ISensorData>();

            foreach (var record in ReadRecords(stream).Skip(headerRecords))
            {
                if (record.Cells.All(string.IsNullOrWhiteSpace))
                    continue;

                DateTime time;
                // AssumeLocal gives a Local kind, which ToSensorDataTimestampUtc converts to UTC.
                if (!DateTime.TryParseExact(record.Cells[0], DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out time))
                    throw new FormatException(string.Format("{0} line {1}: '{2}' is not a date", fileName, record.Line, record.Cells[0]));

                // Within a row, one reading per sensor collects all of that sensor's columns; a
                // sensor whose cells in the row are all empty gets no reading.
                var readings = new Dictionary<SensorProfile, ISensorData>();
                foreach (var column in columns)
                {
                    var cell = column.Index < record.Cells.Length ? record.Cells[column.Index] : null;
                    if (string.IsNullOrWhiteSpace(cell))
                        continue;

                    double value;
                    if (!double.TryParse(cell, NumberStyles.Float | NumberStyles.AllowThousands, culture, out value))
                        throw new FormatException(string.Format("{0} line {1}: '{2}' is not a number", fileName, record.Line, cell));

                    ISensorData reading;
                    if (!readings.TryGetValue(column.Profile, out reading))
                    {
                        reading = (ISensorData)Activator.CreateInstance(column.Profile.GetDataType());
                        reading.SensorUid = column.Profile.Uid;
                        reading.Timestamp = VelsavelDataDateTimeConverter.ToSensorDataTimestampUtc(time);
                        readings[column.Profile] = reading;
                        data[column.Profile].Add(reading);
                    }

                    // The reading is already in the list, so the value set here is kept; e.g. 25.4
                    // in an mm column is stored as 0.0254.
                    column.SetValue(reading, ToStoredUnit(column.Unit, value));
                }
            }

            foreach (var sensor in Sensors)
                data[sensor] = data[sensor].OrderBy(q => q.Timestamp).ToList();

            return data;
        }

        /// <summary>
        /// Aquaflex readings map by value name, and any GenericSingleValueData subtype takes its
        /// one Value whatever the name; any other type gives null.
        /// </summary>
        static Action<ISensorData, double> ValueSetter(Type dataType, string valueName)
        {
            if (dataType == typeof(AquaflexData))
            {
                if (valueName == "Moisture")
                    return (d, v) => ((AquaflexData)d).Moisture = v;
                if (valueName == "Temperature")
                    return (d, v) => ((AquaflexData)d).Temperature = v;
                return null;
            }

            if (typeof(GenericSingleValueData).IsAssignableFrom(dataType))
                return (d, v) => ((GenericSingleValueData)d).Value = v;

            return null;
        }

        /// <summary>The inverse of the export's ValueUnitConverters: mm and inches to metres, °F to °C.</summary>
        static double ToStoredUnit(string unit, double value)
        {
            // Units are compared by exact text: 1 inch gives 1/39.3701 ≈ 0.0254 m, 212 °F gives
            // 100 °C, and units such as "%" or "°C" pass through unchanged.
            switch (unit)
            {
                case ValueUnitConverters.Millimetres:
                    return value / 1000;
                case ValueUnitConverters.Inches:
                    return value / 39.3701;
                case "°F":
                    return (value - 32) * 5 / 9;
                default:
                    return value;
            }
        }

        /// <summary>The file's records, split at the culture's list separator; a quoted cell may hold the separator, doubled quotes and line breaks.</summary>
        IEnumerable<Record> ReadRecords(Stream stream)
        {
            var separator = culture.TextInfo.ListSeparator;

            // Leaves the stream open because the constructor and GetSensorsData read it in turn; a
            // byte order mark overrides UTF-8.
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
            {
                int line = 0;
                string text;
                while ((text = reader.ReadLine()) != null)
                {
                    var record = new Record { Line = ++line };
                    var cells = new List<string>();
                    var cell = new StringBuilder();
                    bool quoted = false;
                    int i = 0;

                    while (true)
                    {
                        // Inside quotes, the next line is joined with "\n", so a cell can span
                        // lines; an unclosed quote at the end of the file ends the record.
                        if (i == text.Length)
                        {
                            if (!quoted)
                                break;

                            var next = reader.ReadLine();
                            if (next == null)
                                break;

                            line++;
                            cell.Append('\n');
                            text = next;
                            i = 0;
                        }
                        else if (quoted)
                        {
                            // Inside quotes, "" yields one quote character; a lone quote closes
                            // quoting, and any text after it joins the same cell.
                            if (text[i] == '"' && i + 1 < text.Length && text[i + 1] == '"')
                            {
                                cell.Append('"');
                                i += 2;
                            }
                            else if (text[i] == '"')
                            {
                                quoted = false;
                                i++;
                            }
                            else
                            {
                                cell.Append(text[i++]);
                            }
                        }
                        else if (text[i] == '"')
                        {
                            quoted = true;
                            i++;
                        }
                        else if (string.CompareOrdinal(text, i, separator, 0, separator.Length) == 0)
                        {
                            cells.Add(cell.ToString());
                            cell.Clear();
                            i += separator.Length;
                        }
                        else
                        {
                            cell.Append(text[i++]);
                        }
                    }

                    // The last cell is added here, so every record has at least one cell and
                    // Cells[0] exists even for an empty line.
                    cells.Add(cell.ToString());
                    record.Cells = cells.ToArray();
                    yield return record;
                }
            }
        }
    }
}
