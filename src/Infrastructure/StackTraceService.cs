/*
 * Reports whether the current call came through the CMS editing interface by walking the call
 * stack and checking whether any frame's method is declared in the assembly that defines
 * IContentChangeManager.
 */
using EPiServer.Cms.Shell.UI.Rest;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace Dalnonix.Graph.Cms.Infrastructure;

internal class StackTraceService
{
    private static readonly Assembly UIAssembly = typeof(IContentChangeManager).Assembly;

    public static bool IsChangedFromUI()
    {
        return GetStackFrames().Any(x =>
        {
            var method = x.GetMethod();

            return method != null && method.DeclaringType?.Assembly == UIAssembly;
        });
    }

    private static StackFrame[] GetStackFrames()
    {
        // Passing false skips file and line lookups, because only each frame's method is needed.
        return new StackTrace(false).GetFrames();
    }
}
