// Calls each job of the library against a back end:
// dotnet run --project examples/ApiExample -- <url> <login> <password>
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Obrolia.Tools.Api;
using Obrolia.Tools.Api.Extensions;
using Obrolia.Tools.Api.Models;

var provider = new ServiceCollection().ConfigureObroliaServices().BuildServiceProvider();
var api = new API(provider);
// Needs at least three arguments (URL, login, password), or args[0..2] throws
// IndexOutOfRangeException; true asks Init to log in with them, as includeLogin does in the tests.
api.Init(api, args[0], true, args[1], args[2]);

var ann = api.Create(new User { Name = "ann" });
var bob = api.Create(new User { Name = "bob" });
Print("created", ann, bob);
Print("listed by name", api.GetList(new User { Name = "ann" }, new List<string> { "name" }));
var user = api.Get(new User(), $"User/{ann.Id}");
Print("got", user);
user.Name = "anna";
Print("updated", api.Update(user));
Print("deleted", api.Delete(bob));
Print("listed", api.GetList(new User(), IAPI.DefaultTargetPath));
api.KillSession();
// KillSession clears the token, so this prints null; the ?. guards against Session itself being
// null.
Print("session ended, token", api.Session?.token);

static void Print(string step, params object?[] results)
{
    // All results of a step print as one JSON array, so two objects give [{...},{...}].
    Console.WriteLine($"{step}: {JsonConvert.SerializeObject(results)}");
}

public enum EntityType
{
    User
}

public class User : IEntityAdd, IEntityGet
{
    public Enum Type => EntityType.User;
    public int Id { get; set; }
    public string Name { get; set; } = "";
}
