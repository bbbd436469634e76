/*
 * Exposes an HTTP response's status and body stream; disposing it releases the response.
 */
using System;
using System.IO;
using System.Net;

namespace Obrolia.Tools.Utils.Interfaces.Wrappers;

public interface IHttpWebResponseWrapper : IDisposable
{
    HttpStatusCode StatusCode { get; }
    string StatusDescription { get; }
    Stream GetResponseStream();
}
