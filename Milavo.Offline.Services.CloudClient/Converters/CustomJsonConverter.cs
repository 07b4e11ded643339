using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Milavo.Offline.Services.CloudClient.Converters
{
    /// <summary>
    /// Reads the cloud's dates (a course's expiry) as DateOnly, whether the text carries a time
    /// part or not.
    /// </summary>
    public class CustomJsonConverter : JsonConverter<DateOnly>
    {
        public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            DateOnly.FromDateTime(DateTime.Parse(reader.GetString()!, CultureInfo.InvariantCulture));

        public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }
}
