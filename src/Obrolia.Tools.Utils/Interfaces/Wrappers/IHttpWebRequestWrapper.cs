/*
 * Mirrors the HttpWebRequest members a caller needs behind an interface, returning the response
 * through IHttpWebResponseWrapper.
 */
using System.IO;
using System.Net;

namespace Obrolia.Tools.Utils.Interfaces.Wrappers;

public interface IHttpWebRequestWrapper
{
    void CreateHttp(string url);
    string Method { get; set; }
    string ContentType { get; set; }
    WebHeaderCollection Headers { get; }
    long ContentLength { get; set; }
    Stream GetRequestStream();
    IHttpWebResponseWrapper GetResponse();
}
