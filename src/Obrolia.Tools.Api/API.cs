/*
 * Builds JSON HTTP requests and sends create, read, update and delete calls to a REST root URL,
 * deserializing the replies with Newtonsoft.Json. Init must run first: it stores the IAPI object
 * that every later call is routed through, and that object holds the URL, credentials and current
 * session. When login is enabled, CreateRequest logs in lazily by posting credentials to the
 * "/Session" endpoint, replaces an expired session, and adds the token as a bearer header. Get,
 * GetList, Create, Update and Delete call the matching Raw method for the response text and then
 * deserialize it.
 */
using Obrolia.Tools.Api.Models;
using Obrolia.Tools.Log.Attributes;
using Obrolia.Tools.Utils.Interfaces.Wrappers;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;

namespace Obrolia.Tools.Api;

[LogAttribute]
public class API : IAPI
{
    /// <summary>
    /// Target of every internal call, set by Init; when it is this object the calls stay here,
    /// otherwise the other IAPI supplies both the behaviour and the URL, credential and session
    /// state.
    /// </summary>
    private IAPI _instance { get; set; }
    public NameValueCollection CustomHeaders { get; set; }
    public string Url { get; set; }
    public bool IncludeLogin { get; set; }
    public string Login { get; set; }
    public string Password { get; set; }
    /// <summary>
    /// Null until the first login; holds the bearer token and its locally computed expiry.
    /// </summary>
    public Session? Session { get; set; } = null;
    /// <summary>
    /// Supplies a new request wrapper for each CreateRequest call; the parameterless constructor
    /// leaves it unset, so that object cannot build requests.
    /// </summary>
    private IServiceProvider _serviceProvider {get; set;}

    public API()
    { }
    public API(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }
    /// <summary>
    /// Must run before any request. Url and IncludeLogin are written to instance rather than this
    /// object, and credentials are stored only when login is enabled, so otherwise Login and
    /// Password keep their previous values. CustomHeaders on this object is reset to an empty
    /// collection.
    /// </summary>
    public virtual void Init(IAPI instance, string rootUrl, bool includeLogin, string login = "", string pass = "")
    {
        _instance = instance;
        _instance.Url = rootUrl;
        _instance.IncludeLogin = includeLogin;
        Serilog.Log.Logger.Debug("IncludeLogin is {IncludeLogin}", instance.IncludeLogin);
        CustomHeaders = new NameValueCollection();
        if (_instance.IncludeLogin)
        {
            _instance.Login = login;
            _instance.Password = pass;
        }
    }

    /// <summary>
    /// Throws if Init has not run. URLs containing "/Session" skip the session logic because
    /// InitSession and KillSession build their own requests through this method and would otherwise
    /// recurse; any URL containing that text is treated the same way.
    /// </summary>
    public virtual IHttpWebRequestWrapper CreateRequest(string method, string url)
    {
        Serilog.Log.Logger.Debug("Creating request {Method} to {Url}", method, url);
        if(_instance == null)
            throw new InvalidOperationException("API wrongly initiated, _instance is NULL");
        if (_instance.IncludeLogin && !url.Contains("/Session"))
        {
            // Expiry is checked before the token so that an expired session is deleted and its
            // token cleared, which then triggers a fresh login just below in the same call. A null
            // Session makes the comparison false and skips this block.
            if (_instance.Session?.SessionExpireAt < DateTime.Now)
            {
                Serilog.Log.Logger.Debug("needs to kill previous session");
                _instance.KillSession();
            }
            // Logs in when there is no session yet or when KillSession has cleared its token.
            if (_instance.Session == null || (_instance.Session != null && _instance.Session?.token is null))
            {
                Serilog.Log.Logger.Debug("Initiating new session");
                _instance.InitSession();
            }
        }
        // The wrapper is registered as transient, so each request gets its own object.
        var request = _serviceProvider.GetRequiredService<IHttpWebRequestWrapper>();
        request.CreateHttp(url);
        request.Method = method;
        request.ContentType = "application/json";
        request.Headers.Add("Accept", request.ContentType);
        // Every entry of CustomHeaders is sent with each request, after Accept.
        request.Headers.Add(CustomHeaders);
        // Same test as the session block above, so the token attached here is the one that block
        // just ensured.
        if (_instance.IncludeLogin && !url.Contains("/Session"))
        {
            Serilog.Log.Logger.Debug("Adding session token to request");
            request.Headers.Add("Authorization", "Bearer " + _instance.Session.token);
        }
        return request;
    }

    /// <summary>
    /// The verb helpers go through the instance, so its CreateRequest, including any override,
    /// builds the request.
    /// </summary>
    public virtual IHttpWebRequestWrapper CreateGetRequest(string url)
    {
        return _instance.CreateRequest("GET", url);
    }

    public virtual IHttpWebRequestWrapper CreatePostRequest(string url)
    {
        return _instance.CreateRequest("POST", url);
    }

    public virtual IHttpWebRequestWrapper CreateDeleteRequest(string url)
    {
        return _instance.CreateRequest("DELETE", url);
    }

    public virtual IHttpWebRequestWrapper CreatePutRequest(string url)
    {
        return _instance.CreateRequest("PUT", url);
    }

    /// <summary>
    /// Posts the credentials as JSON to Url + "/Session", a path CreateRequest leaves
    /// unauthenticated. A non-200 status throws. The reply is read with System.Text.Json, which
    /// ignores the Newtonsoft JsonProperty attributes on Session and binds by property name. Expiry
    /// is set locally to 30 minutes after now, so a login at 10:00 is replaced on the first request
    /// made after 10:30.
    /// </summary>
    public virtual void InitSession()
    {
        Serilog.Log.Logger.Debug("Call POST to {Url}/Session", _instance.Url);
        var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { username = _instance.Login, password = _instance.Password }));
        var httpRequest = _instance.CreatePostRequest(_instance.Url + "/Session");
        var stream = httpRequest.GetRequestStream();
        stream.Write(body, 0, body.Length);
        stream.Close();
        using var httpResponse = httpRequest.GetResponse();
        if (httpResponse.StatusCode != HttpStatusCode.OK)
        {
            throw new System.Net.Http.HttpRequestException(string.Format("Server error (HTTP {0}: {1}).", httpResponse.StatusCode, httpResponse.StatusDescription));
        }
        using var responseReader = new System.IO.StreamReader(httpResponse.GetResponseStream());
        var result = responseReader.ReadToEnd();
        _instance.Session = System.Text.Json.JsonSerializer.Deserialize<Session>(result);
        _instance.Session.SessionExpireAt = DateTime.Now.AddMinutes(30);
    }
    /// <summary>
    /// Sends DELETE to the session endpoint without a body; a non-200 status throws and leaves the
    /// token in place. On success only the token is cleared and the Session object stays, so the
    /// next CreateRequest sees a null token and logs in again.
    /// </summary>
    public virtual void KillSession()
    {
        Serilog.Log.Debug("Call DELETE to {Url}/Session", _instance.Url);
        var httpRequest = _instance.CreateDeleteRequest(_instance.Url + "/Session");
        using var httpResponse = httpRequest.GetResponse();
        if (httpResponse.StatusCode != HttpStatusCode.OK)
        {
            throw new System.Net.Http.HttpRequestException(string.Format("Server error (HTTP {0}: {1}).", httpResponse.StatusCode, httpResponse.StatusDescription));
        }
        _instance.Session.token = null;
    }

    /// <summary>
    /// Empty text from RawGet, which is what a 204 reply produces, becomes a new PagedEntity with a
    /// null result list and zero total; any other text is read as a page object.
    /// </summary>
    public virtual PagedEntity<T> GetList<T>(T entity, string targetPath = IAPI.DefaultTargetPath) where T : IEntityAdd, IEntityGet
    {
        var response = _instance.RawGet(entity, targetPath);
        
        if (response == "")
        {
            return new PagedEntity<T>();
        }
        else
        {
            var pagedEntity = JsonConvert.DeserializeObject<PagedEntity<T>>(response);
            return pagedEntity;
        }
    }
    
    /// <summary>
    /// The path is always the entity's Type name here, followed by the query built from fields.
    /// </summary>
    public virtual PagedEntity<T> GetList<T>(T entity, List<string> fields = null) where T : IEntityAdd, IEntityGet
    {
        var filter = GetFilter(entity, fields);
        var targetPath = entity.Type.ToString() + filter;
        return GetList<T>(entity, targetPath);
    }
    
    /// <summary>
    /// When targetPath is left at the sentinel the entity's Type name becomes the path; the filter
    /// is appended and the result is passed on as an explicit path. Example: Type value User,
    /// fields ["id"] and Id 5 give "User?id=5", fetched from Url + "/User?id=5".
    /// </summary>
    public virtual PagedEntity<T> GetList<T>(T entity, string targetPath = IAPI.DefaultTargetPath, List<string> fields = null) where T : IEntityAdd, IEntityGet
    {
        var filter = GetFilter(entity, fields);
        
        var path = (targetPath == IAPI.DefaultTargetPath) 
            ? entity.Type.ToString()
            : targetPath;
        return GetList<T>(entity, path + filter);
    }
    
    /// <summary>
    /// Each field name is escaped as given, while its value is read from the property named by
    /// ToCamelCase(field), so "id" reads Id. Each field must name such a property with a non-null
    /// value. No fields, or a null list, yields an empty string; otherwise the pairs are joined
    /// with '&amp;' after a leading '?'.
    /// </summary>
    private static string GetFilter<T>(T entity, List<string> fields) where T : IEntityAdd, IEntityGet
    {
        var kvps = new List<string>();

        if (fields is not null)
        {
            var entityType = entity.GetType();
            foreach (var field in fields)
            {
                var prop = entityType.GetProperty(field.ToCamelCase());
                kvps.Add(Uri.EscapeDataString(field) + "=" + Uri.EscapeDataString(prop.GetValue(entity).ToString()));
            }
        }
        
        var filter = string.Empty;
        if(kvps.Count > 0)
            filter = filter + "?" + string.Join('&', kvps);

        return filter;
    }

    /// <summary>
    /// Reads the RawGet text as a single T, using the entity's Type name as the path unless
    /// targetPath is given.
    /// </summary>
    public virtual T Get<T>(T entity, string targetPath = IAPI.DefaultTargetPath) where T : IEntityAdd, IEntityGet
    {
        var response = _instance.RawGet(entity, targetPath);

        var obj = JsonConvert.DeserializeObject<T>(response);

        return obj;
    }

    public virtual T Update<T>(T entity, string targetPath = IAPI.DefaultTargetPath) where T : IEntityAdd
    {
        return Update<T, T>(entity, targetPath);
    }

    /// <summary>
    /// U lets the reply type differ from the sent type; Update&lt;T&gt; is the case where both are
    /// T.
    /// </summary>
    public virtual U Update<T, U>(T entity, string targetPath = IAPI.DefaultTargetPath) where T : IEntityAdd
    {
        var response = _instance.RawUpdate(entity, targetPath);

        var obj = JsonConvert.DeserializeObject<U>(response);

        return obj;
    }

    public virtual T Create<T>(T entity, string targetPath = IAPI.DefaultTargetPath) where T : IEntityAdd
    {
        return Create<T, T>(entity, targetPath);
    }

    /// <summary>
    /// Posts through RawCreate and reads the reply as U.
    /// </summary>
    public virtual U Create<T, U>(T entity, string targetPath = IAPI.DefaultTargetPath) where T : IEntityAdd
    {
        var response = _instance.RawCreate(entity, targetPath);

        var obj = JsonConvert.DeserializeObject<U>(response);

        return obj;
    }

    public virtual U Delete<T, U>(T entity, string targetPath = IAPI.DefaultTargetPath) where T : IEntityAdd
    {
        var response = _instance.RawDelete(entity, targetPath);

        var obj = JsonConvert.DeserializeObject<U>(response);

        return obj;
    }

    public virtual T Delete<T>(T entity, string targetPath = IAPI.DefaultTargetPath) where T : IEntityAdd
    {
        var response = _instance.RawDelete(entity, targetPath);

        var obj = JsonConvert.DeserializeObject<T>(response);

        return obj;
    }

    /// <summary>
    /// Sends the serialized entity as the DELETE body. Only 201 Created counts as success here; any
    /// other status is logged rather than thrown, and the body is still read and returned.
    /// </summary>
    public virtual string RawDelete<T>(T entity, string targetPath = IAPI.DefaultTargetPath) where T : IEntityAdd
    {
        var json = JsonConvert.SerializeObject(entity);

        // DefaultTargetPath acts as a marker: passing it makes the path the entity's Type name, so
        // the literal path "specific" cannot be requested through these methods.
        var path = (targetPath == IAPI.DefaultTargetPath) ? entity.Type.ToString() : targetPath;

        var httpRequest = _instance.CreateDeleteRequest(_instance.Url + "/" + path);

        var bytes = Encoding.UTF8.GetBytes(json);

        httpRequest.ContentLength = bytes.Length;

        using (var stream = httpRequest.GetRequestStream())
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        using var httpResponse = httpRequest.GetResponse();
        if (httpResponse.StatusCode != HttpStatusCode.Created)
        {
            LogServerError(httpResponse);
        }

        using var responseReader = new System.IO.StreamReader(httpResponse.GetResponseStream());
        var result = responseReader.ReadToEnd();

        return result;
    }

    /// <summary>
    /// PUTs the serialized entity; statuses other than 200 are logged and the reply body is
    /// returned anyway.
    /// </summary>
    public virtual string RawUpdate<T>(T entity, string targetPath = IAPI.DefaultTargetPath) where T : IEntityAdd
    {
        var path = (targetPath == IAPI.DefaultTargetPath) ? entity.Type.ToString() : targetPath;

        var httpRequest = _instance.CreatePutRequest(_instance.Url + "/" + path);

        var json = JsonConvert.SerializeObject(entity);

        var bytes = Encoding.UTF8.GetBytes(json);

        httpRequest.ContentLength = bytes.Length;

        using (var stream = httpRequest.GetRequestStream())
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        using var httpResponse = httpRequest.GetResponse();
        if (httpResponse.StatusCode != HttpStatusCode.OK)
        {
            LogServerError(httpResponse);
        }

        using var responseReader = new System.IO.StreamReader(httpResponse.GetResponseStream());
        var result = responseReader.ReadToEnd();

        return result;
    }
    
    /// <summary>
    /// POSTs the bytes to Url + "/" + targetPath with no sentinel substitution, so callers resolve
    /// the path first. Non-200 statuses are only logged.
    /// </summary>
    public virtual string RawSend(byte[] body, string targetPath)
    {
        var httpRequest = _instance.CreatePostRequest(_instance.Url + "/" + targetPath);

        httpRequest.ContentLength = body.Length;

        using (var stream = httpRequest.GetRequestStream())
        {
            stream.Write(body, 0, body.Length);
        }

        using var httpResponse = httpRequest.GetResponse();
        if (httpResponse.StatusCode != HttpStatusCode.OK)
        {
            LogServerError(httpResponse);
        }

        using var responseReader = new System.IO.StreamReader(httpResponse.GetResponseStream());
        var result = responseReader.ReadToEnd();

        return result;
    }

    /// <summary>
    /// Resolves the path, serializes the entity and hands the bytes to RawSend on this object.
    /// </summary>
    public virtual string RawCreate<T>(T entity, string targetPath = IAPI.DefaultTargetPath) where T : IEntityAdd
    {
        var path = (targetPath == IAPI.DefaultTargetPath) ? entity.Type.ToString() : targetPath;

        var json = JsonConvert.SerializeObject(entity);

        var bytes = Encoding.UTF8.GetBytes(json);

        return RawSend(bytes, path);
    }
    
    /// <summary>
    /// Posts an empty body with ContentLength 0; targetPath is used as is, so leaving the default
    /// posts to Url + "/specific".
    /// </summary>
    public virtual string RawCreate(string targetPath = IAPI.DefaultTargetPath)
    {
        var bytes = Encoding.UTF8.GetBytes("");
        return RawSend(bytes, targetPath);
    }

    /// <summary>
    /// A 204 reply is logged as an error and turned into an empty string; every other status,
    /// including errors, returns the body text.
    /// </summary>
    public virtual string RawGet<T>(T entity, string targetPath = IAPI.DefaultTargetPath) where T : IEntityAdd, IEntityGet
    {
        var path = (targetPath == IAPI.DefaultTargetPath) ? entity.Type.ToString() : targetPath;

        var httpRequest = _instance.CreateGetRequest(_instance.Url + "/" + path);

        using var httpResponse = httpRequest.GetResponse();
        if(httpResponse.StatusCode == HttpStatusCode.NoContent)
        {
            LogServerError(httpResponse);
            return "";
        }

        using var responseReader = new System.IO.StreamReader(httpResponse.GetResponseStream());
        var result = responseReader.ReadToEnd();

        return result;
    }

    /// <summary>
    /// Same as the entity form, but the path is always used as given.
    /// </summary>
    public virtual string RawGet(string targetPath = IAPI.DefaultTargetPath)
    {
        var httpRequest = _instance.CreateGetRequest(_instance.Url + "/" + targetPath);

        using var httpResponse = httpRequest.GetResponse();
        if (httpResponse.StatusCode == HttpStatusCode.NoContent)
        {
            LogServerError(httpResponse);
            return "";
        }

        using var responseReader = new System.IO.StreamReader(httpResponse.GetResponseStream());
        var result = responseReader.ReadToEnd();

        return result;
    }

    /// <summary>
    /// Only logs; each caller decides whether to continue after it.
    /// </summary>
    private static void LogServerError(IHttpWebResponseWrapper response)
    {
        Serilog.Log.Logger.Error("Server error (HTTP {StatusCode}: {StatusDescription}).", response.StatusCode, response.StatusDescription);
    }
}


/// <summary>
/// Login reply: token and level come from the server, while SessionExpireAt is set by InitSession
/// and excluded from Newtonsoft serialization.
/// </summary>
public class Session
{
    [JsonProperty("token")]
    public string? token { get; set; }
    [JsonProperty("level")]
    public int level { get; set; }
    [JsonIgnore]
    public DateTime SessionExpireAt { get; internal set; }
}
