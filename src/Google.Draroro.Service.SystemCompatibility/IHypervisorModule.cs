/*
 * Exposes the hypervisor controller as a scoped value, awaited before use.
 */
using Google.Draroro.Scoping;

namespace Google.Draroro.Service.SystemCompatibility
{
    public interface IHypervisorModule
    {
        Scoped<IHypervisorController> Controller { get; }
    }
}
