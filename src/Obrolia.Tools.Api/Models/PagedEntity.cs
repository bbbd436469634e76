/*
 * One page of results: the items plus the total count reported by the server.
 */
using System.Collections.Generic;

namespace Obrolia.Tools.Api.Models;

public class PagedEntity<T>
{
    public List<T> result { get; set; }
    public int total { get; set; }
}
