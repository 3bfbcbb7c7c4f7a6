/*
 * Starts async work, exposes the tasks still running, and creates isolated background contexts.
 */
using EPiServer.ServiceLocation;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dalnonix.Graph.Cms.Infrastructure;

internal interface ITaskRunner
{
    IEnumerable<Task> RunningTasks { get; }

    Task RunAsync(Func<Task> action);

    IBackgroundContext CreateIsolatedContext();
}
