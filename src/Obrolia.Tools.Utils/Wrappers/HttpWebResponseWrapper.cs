/*
 * Forwards status and body stream to the HttpWebResponse passed in and takes ownership of it:
 * Dispose disposes that response, which also closes its body stream, so the stream must be read
 * before the wrapper is disposed.
 */
using Obrolia.Tools.Utils.Interfaces.Wrappers;
using System.IO;
using System.Net;

namespace Obrolia.Tools.Utils.Wrappers;

public class HttpWebResponseWrapper : IHttpWebResponseWrapper
{
    private readonly HttpWebResponse _response;

    public HttpWebResponseWrapper(HttpWebResponse response)
    {
        _response = response;
    }

    public HttpStatusCode StatusCode => _response.StatusCode;

    public string StatusDescription => _response.StatusDescription;

    public Stream GetResponseStream()
    {
        return _response.GetResponseStream();
    }

    public void Dispose()
    {
        _response.Dispose();
    }
}
