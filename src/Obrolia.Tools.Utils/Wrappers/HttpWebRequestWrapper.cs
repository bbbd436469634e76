/*
 * Forwards each request member to one HttpWebRequest made by CreateHttp, which must run first:
 * before it, _request is null and every other member throws NullReferenceException. Calling
 * CreateHttp again replaces that request. GetResponse wraps the reply, but an error status from
 * the server surfaces as the WebException HttpWebRequest throws, not as a wrapped response.
 */
using Obrolia.Tools.Utils.Interfaces.Wrappers;
using System.IO;
using System.Net;

namespace Obrolia.Tools.Utils.Wrappers;

public class HttpWebRequestWrapper : IHttpWebRequestWrapper
{
    private HttpWebRequest _request;

    public void CreateHttp(string url)
    {
        _request = WebRequest.CreateHttp(url);
    }

    public string Method
    {
        get => _request.Method;
        set => _request.Method = value;
    }

    public string ContentType
    {
        get => _request.ContentType;
        set => _request.ContentType = value;
    }

    public WebHeaderCollection Headers => _request.Headers;

    public long ContentLength
    {
        get => _request.ContentLength;
        set => _request.ContentLength = value;
    }

    public Stream GetRequestStream()
    {
        return _request.GetRequestStream();
    }

    public IHttpWebResponseWrapper GetResponse()
    {
        return new HttpWebResponseWrapper((HttpWebResponse)_request.GetResponse());
    }
}
