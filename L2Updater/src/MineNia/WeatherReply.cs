/*
 * The weather reply: read as it is from the weather endpoint's JSON and posted to the page as it
 * is. Its "type" of "weather" tells it from the launcher's other messages.
 */
using System.Text.Json.Serialization;

namespace MineNia;

/// <summary>
/// Ok is false with an empty forecast and a Message when the weather could not be read; the
/// endpoint's JSON has the same shape, for example
/// <c>{ "ok": true, "forecast": [{ "time": "2025-01-01T12:00:00Z", "temperature": -2.5, "summary": "Snow" }], "message": null }</c>.
/// </summary>
internal sealed record WeatherReply(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("forecast")] WeatherPeriod[] Forecast,
    [property: JsonPropertyName("message")] string? Message)
{
    [JsonPropertyName("type")] public string Type => "weather";
}

/// <summary>One forecast period: its start, the temperature in °C and a short description.</summary>
internal sealed record WeatherPeriod(
    [property: JsonPropertyName("time")] DateTimeOffset Time,
    [property: JsonPropertyName("temperature")] double Temperature,
    [property: JsonPropertyName("summary")] string Summary);
