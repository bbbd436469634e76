// A stand-in for the REST back end that Obrolia.Tools.Api talks to, which can't be had here:
// sessions from POST /Session and entities kept in memory, one list a type, on System.Net.HttpListener.
using System.Collections.Specialized;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BackendServer;

public class Backend
{
    private readonly HttpListener _listener = new();
    private readonly string? _login;
    private readonly string? _password;
    private readonly int _level;
    private readonly HashSet<string> _tokens = new();
    private readonly Dictionary<string, List<JObject>> _store = new(StringComparer.OrdinalIgnoreCase);

    public Backend(string prefix, string? login = null, string? password = null, int level = 0)
    {
        _listener.Prefixes.Add(prefix);
        _login = login;
        _password = password;
        _level = level;
    }

    public void Start()
    {
        _listener.Start();
        _ = Listen();
    }

    public void Stop()
    {
        _listener.Close();
    }

    private async Task Listen()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            var request = context.Request;
            var body = new StreamReader(request.InputStream).ReadToEnd();
            var segments = request.Url!.AbsolutePath.Trim('/').Split('/');
            int status;
            JToken? reply;
            try
            {
                (status, reply) = Route(request.HttpMethod, segments, request.QueryString, request.Headers["Authorization"], body);
            }
            catch (JsonReaderException)
            {
                (status, reply) = (400, null);
            }
            context.Response.StatusCode = status;
            if (reply != null)
            {
                context.Response.ContentType = "application/json";
                var bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            context.Response.Close();
        }
    }

    private (int, JToken?) Route(string method, string[] segments, NameValueCollection query, string? authorization, string body)
    {
        if (segments.Length == 1 && segments[0] == "Session")
        {
            if (method == "DELETE")
                return (200, null);
            if (method != "POST")
                return (404, null);
            var credentials = JObject.Parse(body);
            if ((string?)credentials["username"] != _login || (string?)credentials["password"] != _password)
                return (401, null);
            var token = Guid.NewGuid().ToString("N");
            _tokens.Add(token);
            return (200, new JObject { ["token"] = token, ["level"] = _level });
        }
        if (_login != null && !(authorization?.StartsWith("Bearer ") == true && _tokens.Contains(authorization[7..])))
            return (401, null);
        if (segments[0] == "" || segments.Length > 2)
            return (404, null);

        if (!_store.TryGetValue(segments[0], out var items))
            _store[segments[0]] = items = new List<JObject>();
        if (method == "GET" && segments.Length == 2)
        {
            var found = Find(items, segments[1]);
            return found == null ? (204, null) : (200, found);
        }
        if (segments.Length == 2)
            return (404, null);
        if (method == "GET")
        {
            var matches = items.Where(item => query.AllKeys.All(key => key == null ||
                string.Equals(item.GetValue(key, StringComparison.OrdinalIgnoreCase)?.ToString(), query[key], StringComparison.OrdinalIgnoreCase))).ToList();
            return matches.Count == 0 ? (204, null) : (200, new JObject { ["result"] = new JArray(matches), ["total"] = matches.Count });
        }

        var entity = body == "" ? new JObject() : JObject.Parse(body);
        var stored = Find(items, entity["id"]);
        switch (method)
        {
            case "POST":
                entity["id"] = items.Select(item => (int)item["id"]!).DefaultIfEmpty().Max() + 1;
                items.Add(entity);
                return (200, entity);
            case "PUT" when stored != null:
                items[items.IndexOf(stored)] = entity;
                return (200, entity);
            case "DELETE" when stored != null:
                items.Remove(stored);
                return (201, stored);
            default:
                return (404, null);
        }
    }

    private static JObject? Find(List<JObject> items, JToken? id)
    {
        return id == null ? null : items.Find(item => item["id"]!.ToString() == id.ToString());
    }
}
