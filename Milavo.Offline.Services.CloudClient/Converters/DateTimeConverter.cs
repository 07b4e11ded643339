using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Milavo.Offline.Services.CloudClient.Converters
{
    /// <summary>
    /// Reads the cloud's date text in any form DateTime understands (with or without time or zone)
    /// and writes it back in round-trip form.
    /// </summary>
    public class DateTimeConverter : JsonConverter<DateTime>
    {
        public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            DateTime.Parse(reader.GetString()!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString("O", CultureInfo.InvariantCulture));
    }
}
