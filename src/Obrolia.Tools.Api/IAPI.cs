/*
 * Contract that API implements and routes its own calls through, so an implementation passed to
 * Init takes over the requests and holds the URL, credential and session state.
 */
using Obrolia.Tools.Api.Models;
using Obrolia.Tools.Log.Attributes;
using Obrolia.Tools.Utils.Interfaces.Wrappers;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Obrolia.Tools.Api;

public interface IAPI
{

    /// <summary>
    /// Sentinel default: implementations replace it with the entity's Type name rather than
    /// requesting it literally.
    /// </summary>
    public const string DefaultTargetPath = "specific";

    void Init(IAPI instance, string rootUrl, bool includeLogin, string login  = "", string pass = "");

    string RawGet<T>(T entity, string targetPath = DefaultTargetPath) where T : IEntityAdd, IEntityGet;
    string RawGet(string targetPath = DefaultTargetPath);

    string RawUpdate<T>(T entity, string targetPath = DefaultTargetPath) where T : IEntityAdd;

    string RawDelete<T>(T entity, string targetPath = DefaultTargetPath) where T : IEntityAdd;

    string RawCreate<T>(T entity, string targetPath = DefaultTargetPath) where T : IEntityAdd;

    string RawCreate(string targetPath = DefaultTargetPath);
    string RawSend(byte[] body, string targetPath);


    /// <summary>
    /// Of API's GetList overloads, only this one, with optional targetPath and fields, belongs to
    /// the contract.
    /// </summary>
    PagedEntity<T> GetList<T>(T entity, string targetPath = DefaultTargetPath, List<string>? fields = null) where T : IEntityAdd, IEntityGet;

    T Get<T>(T entity, string targetPath = DefaultTargetPath) where T : IEntityAdd, IEntityGet;

    U Update<T, U>(T entity, string targetPath = DefaultTargetPath) where T : IEntityAdd;

    T Update<T>(T entity, string targetPath = DefaultTargetPath) where T : IEntityAdd;

    U Create<T, U>(T entity, string targetPath = DefaultTargetPath) where T : IEntityAdd;

    T Create<T>(T entity, string targetPath = DefaultTargetPath) where T : IEntityAdd;

    U Delete<T, U>(T entity, string targetPath = DefaultTargetPath) where T : IEntityAdd;

    T Delete<T>(T entity, string targetPath = DefaultTargetPath) where T : IEntityAdd;

    IHttpWebRequestWrapper CreateGetRequest(string url);

    IHttpWebRequestWrapper CreateDeleteRequest(string url);

    IHttpWebRequestWrapper CreatePostRequest(string url);

    IHttpWebRequestWrapper CreatePutRequest(string url);

    /// <summary>
    /// The four verb helpers build their requests through this method.
    /// </summary>
    IHttpWebRequestWrapper CreateRequest(string method, string url);

    void KillSession();

    void InitSession();


    /// <summary>
    /// Extra headers copied onto each request.
    /// </summary>
    NameValueCollection CustomHeaders { get; set; }

    public string Login { get ; set; }
    public string Password { get ; set; }
    public string Url { get ; set; }
    public bool IncludeLogin { get; set; }
    /// <summary>
    /// Current login; it stays null until the first login, which happens only when IncludeLogin is
    /// set.
    /// </summary>
    Session? Session { get; set; }
}
