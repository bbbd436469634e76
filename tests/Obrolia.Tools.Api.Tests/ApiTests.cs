using System.Net;
using System.Net.Sockets;
using BackendServer;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Obrolia.Tools.Api.Extensions;
using Obrolia.Tools.Api.Models;
using Xunit;

namespace Obrolia.Tools.Api.Tests;

public class ApiTests : IDisposable
{
    private readonly List<Backend> _backends = new();

    public void Dispose()
    {
        _backends.ForEach(backend => backend.Stop());
    }

    // Starts a stand-in on a free loopback port (with the login admin and backendPassword at level 3 when wanted)
    // and an API wired to it as a caller does.
    private API Connect(bool backendWantsLogin = true, bool includeLogin = true, string password = "secret", string backendPassword = "secret")
    {
        // Port 0 lets the OS pick a free port; the listener stops at once so the back end's
        // HttpListener can take it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        // HttpListener prefixes must end in a slash, while Init gets the bare URL.
        var backend = backendWantsLogin ? new Backend(url + "/", "admin", backendPassword, 3) : new Backend(url + "/");
        backend.Start();
        _backends.Add(backend);
        var provider = new ServiceCollection().ConfigureObroliaServices().BuildServiceProvider();
        var api = new API(provider);
        api.Init(api, url, includeLogin, "admin", password);
        return api;
    }

    private static PagedEntity<User> ListAll(API api)
    {
        return api.GetList(new User(), IAPI.DefaultTargetPath);
    }

    [Fact]
    public void FirstCallLogsIn_AndAWrongPasswordThrows()
    {
        var api = Connect();
        // Against a back end that wants a login, a list only comes back after logging in, so total
        // 0 proves the login worked; the back end replies with level 3.
        Assert.Equal(0, ListAll(api).total);
        Assert.NotNull(api.Session?.token);
        Assert.Equal(3, api.Session!.level);

        // The wrong password gets a 401 from the Session call, which surfaces as a WebException.
        Assert.Throws<WebException>(() => ListAll(Connect(password: "wrong")));

        // A non-ASCII letter, a quote and a backslash must survive JSON escaping on the way to the
        // back end.
        const string quotedPassword = "s\u00e9\"cret\\";
        Assert.Equal(0, ListAll(Connect(password: quotedPassword, backendPassword: quotedPassword)).total);
    }

    [Fact]
    public void KilledOrExpiredSessionIsRenewedByTheNextCall()
    {
        var api = Connect();
        ListAll(api);
        var first = api.Session!.token;
        api.KillSession();
        // KillSession keeps the Session object but nulls its token; the next call logs in anew.
        Assert.Null(api.Session.token);
        ListAll(api);
        Assert.NotNull(api.Session.token);
        Assert.NotEqual(first, api.Session.token);

        // The back end never issued this token, so it answers 401; Create still succeeding shows
        // the library logged in again.
        api.Session = new Session { token = "stale" };
        api.Create(new User { Name = "ann" });
        Assert.NotEqual("stale", api.Session.token);
    }

    [Fact]
    public void CreateReturnsTheObjectWithItsNewId()
    {
        var api = Connect();
        var ann = api.Create(new User { Name = "ann" });
        Assert.Equal(1, ann.Id);
        Assert.Equal("ann", ann.Name);
        // New ids are the highest stored id plus one: ann has 1, so this raw create gets 2.
        Assert.Equal(2, (int)JObject.Parse(api.RawCreate("User"))["id"]!);
    }

    [Fact]
    public void GetListWithFieldsReturnsOnlyTheMatches()
    {
        var api = Connect();
        api.Create(new User { Name = "ann" });
        api.Create(new User { Name = "bob" });
        api.Create(new User { Name = "ann" });
        var fields = new List<string> { "name" };

        var anns = api.GetList(new User { Name = "ann" }, fields);
        Assert.Equal(2, anns.total);
        Assert.All(anns.result, user => Assert.Equal("ann", user.Name));

        var none = api.GetList(new User { Name = "eve" }, fields);
        // With no match the back end answers 204 without a body, leaving result null instead of an
        // empty list.
        Assert.Null(none.result);
        Assert.Equal(0, none.total);
    }

    [Fact]
    public void GetByPathReturnsThatObject()
    {
        var api = Connect();
        api.Create(new User { Name = "ann" });
        var bob = api.Create(new User { Name = "bob" });
        Assert.Equal("bob", api.Get(new User(), $"User/{bob.Id}").Name);
    }

    [Fact]
    public void UpdateChangesWhatGetReturns()
    {
        var api = Connect();
        var ann = api.Create(new User { Name = "ann" });
        ann.Name = "anna";
        api.Update(ann);
        Assert.Equal("anna", api.Get(new User(), $"User/{ann.Id}").Name);
    }

    [Fact]
    public void DeleteRemovesTheObject()
    {
        var api = Connect();
        var ann = api.Create(new User { Name = "ann" });
        var bob = api.Create(new User { Name = "bob" });
        Assert.Equal("bob", api.Delete(bob).Name);
        Assert.Equal(new[] { ann.Id }, ListAll(api).result.Select(user => user.Id));
    }

    [Fact]
    public void WithoutLoginCallsWorkOnlyAgainstAnOpenBackend()
    {
        var api = Connect(backendWantsLogin: false, includeLogin: false);
        api.Create(new User { Name = "ann" });
        Assert.Equal(1, ListAll(api).total);
        Assert.Null(api.Session);

        // A back end that wants a login answers 401 to calls without a token.
        Assert.Throws<WebException>(() => ListAll(Connect(includeLogin: false)));
    }
}
