/*
 * Registers the HTTP request and response wrappers as transient, so each resolution, such as every
 * API.CreateRequest call, gets a new object.
 */
using Obrolia.Tools.Utils.Interfaces.Wrappers;
using Obrolia.Tools.Utils.Wrappers;
using Microsoft.Extensions.DependencyInjection;

namespace Obrolia.Tools.Api.Extensions;

public static class ServiceExtensions
{
    public static IServiceCollection ConfigureObroliaServices(this IServiceCollection services)
    {
        services.AddTransient<IHttpWebRequestWrapper, HttpWebRequestWrapper>();
        services.AddTransient<IHttpWebResponseWrapper, HttpWebResponseWrapper>();
        return services;
    }
}
