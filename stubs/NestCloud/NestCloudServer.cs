// Replacement for the cloud thermostat/camera service, for tests: an HTTP server on 127.0.0.1 with an
// OAuth 2.0 token endpoint, a device-management REST API and a Pub/Sub pull API, answered from held state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace NestCloud;

public class NestCloudServer : IDisposable
{
    class ApiError : Exception { public int Code; public string Status;
        public ApiError(int c, string s, string m) : base(m) { Code = c; Status = s; } }
    class Msg { public string AckId, Id, Data, Time; }
    const string T = "sdm.devices.traits.", C = "sdm.devices.commands.";
    readonly object _l = new();
    readonly string _project;
    readonly HashSet<string> _codes = new(), _refresh = new(), _access = new();
    readonly Dictionary<string, JObject> _devices = new();
    readonly List<Msg> _msgs = new();
    string _clientId, _secret;
    HttpListener _http;
    public string BaseUrl { get; private set; }
    public string SubscriptionName => "projects/" + _project + "/subscriptions/events";
    public int Queued { get { lock (_l) return _msgs.Count; } }
    static JObject J(params object[] kv)
    {
        var o = new JObject();
        for (int i = 0; i < kv.Length; i += 2) o[(string)kv[i]] = kv[i + 1] as JToken ?? JToken.FromObject(kv[i + 1]);
        return o;
    }
    public NestCloudServer(string projectId = "project-1")
    {
        _project = projectId;
        Thermostat("thermostat-1", "Living Room", "", 41, "HEAT", "HEATING", "CELSIUS", J("heatCelsius", 20.5), 19.8, true);
        Thermostat("thermostat-2", "Bedroom", "Upstairs", 55, "HEATCOOL", "OFF", "FAHRENHEIT", J("heatCelsius", 19.0, "coolCelsius", 24.0), 21.0, false);
        Add("camera-1", "CAMERA", "Garage", "CameraSound");
        Add("doorbell-1", "DOORBELL", "Front Door", "DoorbellChime");
    }
    void Thermostat(string id, string room, string name, int hum, string mode, string hvac, string scale, JObject sp, double amb, bool fan)
    {
        var t = J(T + "Info", J("customName", name), T + "Connectivity", J("status", "ONLINE"), T + "Humidity", J("ambientHumidityPercent", hum),
            T + "ThermostatMode", J("mode", mode, "availableModes", new JArray("HEAT", "COOL", "HEATCOOL", "OFF")),
            T + "ThermostatEco", J("availableModes", new JArray("OFF", "MANUAL_ECO"), "mode", "OFF", "heatCelsius", 15.5, "coolCelsius", 26.5),
            T + "ThermostatHvac", J("status", hvac), T + "Settings", J("temperatureScale", scale),
            T + "ThermostatTemperatureSetpoint", sp, T + "Temperature", J("ambientTemperatureCelsius", amb));
        if (fan) t[T + "Fan"] = J("timerMode", "OFF");
        Add(id, "THERMOSTAT", room, null, t);
    }
    void Add(string id, string type, string room, string extra, JObject t = null)
    {
        if (t == null)
        {
            t = J(T + "Info", J("customName", ""));
            foreach (var n in new[] { "CameraLiveStream", "CameraMotion", "CameraPerson", extra, "CameraEventImage" }) t[T + n] = new JObject();
        }
        _devices[id] = J("name", DevName(id), "type", "sdm.devices.types." + type, "traits", t, "parentRelations",
            new JArray(J("parent", "enterprises/" + _project + "/structures/s1/rooms/r1", "displayName", room)));
    }
    string DevName(string id) => "enterprises/" + _project + "/devices/" + id;
    static string N() => Guid.NewGuid().ToString("N");
    static string Rand() => N() + N();
    static string Id() => Guid.NewGuid().ToString();
    public void Start()
    {
        for (int i = 0; ; i++)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            var h = new HttpListener(); h.Prefixes.Add("http://127.0.0.1:" + port + "/");
            try { h.Start(); } catch (HttpListenerException) when (i < 5) { h.Close(); continue; }
            _http = h; BaseUrl = "http://127.0.0.1:" + port; break;
        }
        var http = _http;
        Task.Run(async () => { try { while (true) { var c = await http.GetContextAsync(); _ = Task.Run(() => Handle(c)); } } catch { } });
    }
    public void Dispose() { try { _http?.Close(); } catch { } }
    public string IssueCode() { var c = Rand(); lock (_l) _codes.Add(c); return c; }
    public void RevokeAll() { lock (_l) { _refresh.Clear(); _access.Clear(); } }
    public JObject Traits(string deviceId) { lock (_l) return _devices.TryGetValue(deviceId, out var d) ? (JObject)d["traits"].DeepClone() : throw new ArgumentException("unknown device"); }
    public string QueueEvent(string deviceId, string kind, double ageSeconds = 0)
    {
        var ev = kind == "motion" ? "CameraMotion.Motion" : kind == "person" ? "CameraPerson.Person"
            : kind == "sound" ? "CameraSound.Sound" : kind == "chime" ? "DoorbellChime.Chime" : throw new ArgumentException("unknown kind");
        lock (_l)
        {
            if (!_devices.TryGetValue(deviceId ?? "", out var d) || d["traits"][T + ev.Split('.')[0]] == null)
                throw new ArgumentException("device cannot send " + kind);
            var id = Id();
            Queue(J("eventId", id, "resourceUpdate", J("name", DevName(deviceId), "events",
                J("sdm.devices.events." + ev, J("eventSessionId", Id(), "eventId", Id()))),
                "userId", "u1", "resourceGroup", new JArray(DevName(deviceId))), ageSeconds);
            return id;
        }
    }
    void Queue(JObject data, double ageSeconds = 0)
    {
        var time = DateTime.UtcNow.AddSeconds(-ageSeconds).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
        data["timestamp"] = time;
        _msgs.Add(new Msg { AckId = Rand(), Id = N(), Time = time,
            Data = Convert.ToBase64String(Encoding.UTF8.GetBytes(data.ToString(Newtonsoft.Json.Formatting.None))) });
    }
    void Handle(HttpListenerContext ctx)
    {
        try
        {
            string body; using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            var path = string.Join("/", ctx.Request.RawUrl.Split('?')[0].Split('/').Select(Uri.UnescapeDataString));
            if (path == "/oauth/oauth2/v4/token" && ctx.Request.HttpMethod == "POST") { Send(ctx, Token(body)); return; }
            try
            {
                if (!path.StartsWith("/sdmapi/v1/")) throw new ApiError(404, "NOT_FOUND", "Not found.");
                var auth = ctx.Request.Headers["Authorization"] ?? "";
                bool ok; lock (_l) ok = auth.StartsWith("Bearer ") && _access.Contains(auth.Substring(7).Trim());
                if (!ok) throw new ApiError(401, "UNAUTHENTICATED", "Request had invalid authentication credentials.");
                Send(ctx, (200, Api(ctx.Request.HttpMethod, path.Substring(11).Split('/'), body)));
            }
            catch (ApiError e) { Send(ctx, Err(e.Code, e.Status, e.Message)); }
        }
        catch (Exception e) { try { Send(ctx, Err(500, "INTERNAL", e.Message)); } catch { } }
    }
    static (int, JObject) Err(int c, string st, string m) => (c, J("error", J("code", c, "message", m, "status", st)));
    static void Send(HttpListenerContext ctx, (int code, JObject o) r)
    {
        var b = Encoding.UTF8.GetBytes(r.o.ToString(Newtonsoft.Json.Formatting.None));
        ctx.Response.StatusCode = r.code; ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = b.Length; ctx.Response.OutputStream.Write(b, 0, b.Length); ctx.Response.Close();
    }
    (int, JObject) Token(string body)
    {
        var f = new Dictionary<string, string>();
        foreach (var kv in body.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var p = (kv + "=").Split('=').Select(x => Uri.UnescapeDataString(x.Replace('+', ' '))).ToArray();
            f[p[0]] = p[1];
        }
        string G(string k) => f.TryGetValue(k, out var v) ? v : null;
        (int, JObject) E(string e, string d) => (400, J("error", e, "error_description", d));
        lock (_l)
        {
            if (_clientId != null && (G("client_id") != _clientId || G("client_secret") != _secret)) return (401, J("error", "invalid_client"));
            var grant = G("grant_type");
            // An access token here stays accepted until RevokeAll clears it, whatever expires_in
            // says; a standard OAuth 2.0 server stops accepting a token once that many seconds
            // have passed.
            var res = J("access_token", Rand(), "expires_in", 3599);
            if (grant == "authorization_code")
            {
                if (!_codes.Remove(G("code") ?? "")) return E("invalid_grant", "Bad code.");
                // The first successful code exchange fixes the client id and secret that every
                // later token request must match; a real OAuth 2.0 server checks them against a
                // client registered beforehand.
                if (_clientId == null) { _clientId = G("client_id"); _secret = G("client_secret"); }
                var rt = Rand(); _refresh.Add(rt); res["refresh_token"] = rt;
            }
            else if (grant != "refresh_token") return E("unsupported_grant_type", "grant_type " + grant);
            else if (!_refresh.Contains(G("refresh_token") ?? "")) return E("invalid_grant", "Revoked.");
            _access.Add((string)res["access_token"]);
            res["token_type"] = "Bearer"; res["scope"] = "sdm.service";
            return (200, res);
        }
    }
    JObject Api(string method, string[] s, string body)
    {
        var nf = new ApiError(404, "NOT_FOUND", "Not found.");
        var req = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
        lock (_l)
        {
            if (s.Length >= 3 && s[0] == "enterprises" && s[2] == "devices" && s[1] == _project)
            {
                if (s.Length == 3 && method == "GET") return J("devices", new JArray(_devices.Values.Select(d => d.DeepClone())));
                if (s.Length != 4) throw nf;
                bool cmd = s[3].EndsWith(":executeDevice") && method == "POST";
                if (!_devices.TryGetValue(cmd ? s[3].Substring(0, s[3].Length - 14) : s[3], out var dev)) throw nf;
                if (!cmd) return (JObject)dev.DeepClone();
                Execute(dev, req);
                return new JObject();
            }
            int ix = s.Length == 4 && s[0] == "projects" && method == "POST" ? s[3].LastIndexOf(':') : -1;
            if (ix < 0 || "projects/" + s[1] + "/subscriptions/" + s[3].Substring(0, ix) != SubscriptionName) throw nf;
            var verb = s[3].Substring(ix + 1);
            if (verb == "pull")
            {
                // A missing or non-positive maxMessages gives up to 100 messages here, whereas the
                // Pub/Sub pull API requires a positive maxMessages.
                int n = req.Value<int?>("maxMessages") ?? 0;
                // Pulled messages are not leased here: each pull returns the same oldest messages
                // again until they are acknowledged, whereas Pub/Sub holds a delivered message
                // back until its ack deadline passes.
                var got = _msgs.Take(n > 0 ? n : 100).Select(m => J("ackId", m.AckId,
                    "message", J("data", m.Data, "messageId", m.Id, "publishTime", m.Time))).ToList();
                return got.Count == 0 ? new JObject() : J("receivedMessages", new JArray(got));
            }
            if (verb != "acknowledge") throw nf;
            var ids = new HashSet<string>((req["ackIds"] as JArray ?? new JArray()).Select(t => (string)t));
            _msgs.RemoveAll(m => ids.Contains(m.AckId));
            return new JObject();
        }
    }
    static ApiError Bad(string m) => new ApiError(400, "INVALID_ARGUMENT", m);
    static ApiError Pre(string m) => new ApiError(400, "FAILED_PRECONDITION", m);
    static double Temp(JObject p, string k)
    {
        var t = p[k];
        if (t?.Type is not (JTokenType.Float or JTokenType.Integer)) throw Bad(k + " not a number");
        double v = (double)t;
        return v >= 9 && v <= 32 ? v : throw Bad(k + " out of range");
    }
    void Execute(JObject dev, JObject req)
    {
        var cmd = (string)req["command"] ?? ""; var name = cmd.StartsWith(C) ? cmd.Substring(C.Length) : "";
        var p = req["params"] as JObject ?? new JObject();
        var traits = (JObject)dev["traits"];
        const string sp = T + "ThermostatTemperatureSetpoint";
        if (!"ThermostatMode.SetMode Fan.SetTimer ThermostatEco.SetMode SP.SetHeat SP.SetCool SP.SetRange".Replace("SP", sp.Substring(T.Length))
                .Split(' ').Contains(name)) throw Bad("Command not supported.");
        if ((string)dev["type"] != "sdm.devices.types.THERMOSTAT") throw Bad("Not for this device.");
        var trait = T + name.Split('.')[0];
        if (!(traits[trait] is JObject tr)) throw Pre("No " + trait);
        var changed = new JObject();
        bool fan = name == "Fan.SetTimer"; var key = fan ? "timerMode" : "mode"; var m = (string)p[key];
        if (name == "ThermostatMode.SetMode")
        {
            if (!((JArray)tr["availableModes"]).Any(t => (string)t == m)) throw Bad("Invalid mode.");
            var old = traits[sp] as JObject ?? new JObject();
            var ns = new JObject();
            if (m is "HEAT" or "HEATCOOL") ns["heatCelsius"] = old["heatCelsius"] ?? 20.0;
            if (m is "COOL" or "HEATCOOL") ns["coolCelsius"] = old["coolCelsius"] ?? 24.0;
            tr["mode"] = m; traits[sp] = ns;
            changed[trait] = J("mode", m); changed[sp] = ns.DeepClone();
        }
        else if (fan || name == "ThermostatEco.SetMode")
        {
            if (!(fan ? new[] { "ON", "OFF" } : new[] { "OFF", "MANUAL_ECO" }).Contains(m)) throw Bad("Invalid mode.");
            tr[key] = m; changed[trait] = J(key, m);
        }
        else
        {
            var cur = (string)traits[T + "ThermostatMode"]?["mode"];
            if ((string)traits[T + "ThermostatEco"]?["mode"] == "MANUAL_ECO") throw Pre("Eco mode on.");
            if (cur == "OFF") throw Pre("Mode is OFF.");
            var want = name.EndsWith("SetHeat") ? "HEAT" : name.EndsWith("SetCool") ? "COOL" : "HEATCOOL";
            if (cur != want) throw Pre("Wrong mode " + cur);
            var ch = new JObject();
            if (want != "COOL") ch["heatCelsius"] = Temp(p, "heatCelsius");
            if (want != "HEAT") ch["coolCelsius"] = Temp(p, "coolCelsius");
            if (want == "HEATCOOL" && (double)ch["heatCelsius"] >= (double)ch["coolCelsius"]) throw Bad("heat must be below cool.");
            foreach (var kv in ch) tr[kv.Key] = kv.Value.DeepClone();
            changed[trait] = ch;
        }
        Queue(J("eventId", Id(), "resourceUpdate", J("name", (string)dev["name"], "traits", changed), "userId", "u1"));
    }
}
