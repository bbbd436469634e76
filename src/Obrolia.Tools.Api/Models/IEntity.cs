/*
 * Entities expose an enum Type, used as the default path, and a JSON "id".
 */
using Newtonsoft.Json;
using System;

namespace Obrolia.Tools.Api.Models;

public interface IEntityAdd
{
    Enum Type { get; }
}

public interface IEntityGet
{
    [JsonProperty("id")]
    public int Id { get; set; }
}
