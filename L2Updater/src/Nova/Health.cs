/*
 * Fetches the deployment's session URL and then its heartbeat URL, and throws unless each reply
 * carries exactly the expected fields and values, so a normal return means both checks passed.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Nova;

/// <summary>Confirms that a reachable backend is the fail-closed Nova AC service, not just a live port.</summary>
public static class Health
{
    /// <summary>Throws if the loaded generation's immutable session or heartbeat contract is not advertised.</summary>
    public static async Task Check(HttpClient http, Deployment deployment)
    {
        var session = await http.GetFromJsonAsync<JsonElement>(deployment.SessionUrl);
        // A missing property or a non-boolean ok throws KeyNotFoundException or
        // InvalidOperationException from System.Text.Json instead of InvalidDataException; a
        // non-success HTTP status has already thrown inside GetFromJsonAsync.
        if (!session.GetProperty("ok").GetBoolean()
            || session.GetProperty("version").GetString() != "v38d_fast_adaptive_schema")
            throw new InvalidDataException("ACP did not advertise the v38d session interface.");

        var heartbeat = await http.GetFromJsonAsync<JsonElement>(deployment.HeartbeatUrl);
        if (!heartbeat.GetProperty("ok").GetBoolean()
            || heartbeat.GetProperty("endpoint").GetString() != "nova_ac_heartbeat"
            || heartbeat.GetProperty("method").GetString() != "POST")
            throw new InvalidDataException("ACP heartbeat endpoint did not pass its health check.");
    }
}
