/*
 * Declares a void callback type that receives a CancellationToken to observe cancellation.
 */
using System.Threading;

namespace SolmetoCal.UI.Processes
{
    public delegate void DelegateAsync(CancellationToken ct);
}
