/*
 * Limits MVC controller discovery to classes in TApiAssemblyType's assembly that carry
 * ControllerAttribute; internal classes qualify because visibility is not checked, while abstract,
 * nested and open generic classes are rejected.
 */
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;

namespace Dalnonix.Graph.Cms;

internal sealed class InternalMvcControllerFeatureProvider<TApiAssemblyType> : ControllerFeatureProvider
{
    protected override bool IsController(TypeInfo typeInfo)
    {
        if (!typeInfo.IsClass || typeInfo.IsAbstract || typeInfo.IsNested || typeInfo.ContainsGenericParameters)
        {
            return false;
        }

        return typeInfo.Assembly == typeof(TApiAssemblyType).Assembly && typeInfo.IsDefined(typeof(ControllerAttribute));
    }
}
