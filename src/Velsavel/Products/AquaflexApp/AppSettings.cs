using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Velsavel.Products.AquaflexApp
{
    /// <summary>
    /// Settings kept as the derived class's public properties, written to and read from a stream as JSON.
    /// </summary>
    public abstract class AppSettings
    {
        // A window not yet shown has NaN for its position (ApplicationView stores it): kept as "NaN".
        static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };

        public void SaveSettingsToStream(Stream stream)
        {
            // Serializing by GetType() writes the derived class's properties; with the declared
            // AppSettings type none of them would be written.
            JsonSerializer.Serialize(stream, this, GetType(), JsonOptions);
        }

        /// <summary>Sets each public property that the stream holds.</summary>
        public void LoadSettingsFromStream(Stream stream)
        {
            // The derived class needs a constructor the serializer can use. Properties missing
            // from the stream keep that new object's defaults, and those defaults are copied onto
            // this.
            var loaded = JsonSerializer.Deserialize(stream, GetType(), JsonOptions);
            // Null when the stream holds the JSON literal null; the current values are then left
            // unchanged.
            if (loaded == null)
                return;

            foreach (var property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Indexers are skipped because GetValue would need index arguments.
                if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
                    property.SetValue(this, property.GetValue(loaded));
            }
        }
    }
}
