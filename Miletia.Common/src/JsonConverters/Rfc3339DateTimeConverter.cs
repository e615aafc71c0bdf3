using Newtonsoft.Json.Converters;

namespace Miletia.Common.JsonConverters {
  /// <summary>
  /// Writes and reads dates as RFC 3339 text, e.g. 2024-01-31T12:00:00Z.
  /// </summary>
  public class Rfc3339DateTimeConverter : IsoDateTimeConverter {
    public Rfc3339DateTimeConverter() {
      DateTimeFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ssK";
    }
  }
}
