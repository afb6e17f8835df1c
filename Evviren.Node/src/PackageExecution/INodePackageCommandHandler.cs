/*
 * Defines the contract for executing a package command: it takes an execution context and a
 * cancellation token, and asynchronously yields a package result.
 */
using System.Threading;
using System.Threading.Tasks;
using Evviren.Node.Contracts;

namespace Evviren.Node.PackageExecution;

#nullable enable

public interface INodePackageCommandHandler
{
    Task<NodePackageResult> Execute(NodePackageExecutionContext context, CancellationToken ct);
}
