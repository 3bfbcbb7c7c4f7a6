/*
 * Stands in for the host's API: EPiServer.Shell.Services.Rest, REST stores: controllers the host
 * serves to the CMS UI under a store name, answering JSON.
 */
using Microsoft.AspNetCore.Mvc;

namespace EPiServer.Shell.Services.Rest;

/// <summary>Serves the marked controller as the REST store <paramref name="storeName"/>.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class RestStoreAttribute(string storeName) : Attribute
{
    public string StoreName { get; } = storeName;
}

public abstract class RestControllerBase : Controller
{
    public virtual RestResult Rest(object? data) => new(data);
}

/// <summary>Writes its data as the JSON body of the response.</summary>
public class RestResult(object? data) : JsonResult(data)
{
}
