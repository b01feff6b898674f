/*
 * Settles which self-update root a start of the launcher works on: the candidate root built from
 * the launcher's data root, unless the running copy sits in the production root's pending tree,
 * where the host's update flow stages the new executable; that copy belongs to the production root.
 */
using Bribetro.LostArkManager.Update;

namespace Bribetro.UI2Distribution
{
    internal static class UpdateEntryRouting
    {
        internal static SelfUpdatePaths Select(SelfUpdatePaths candidate, SelfUpdatePaths production, ISelfUpdateHost host)
        {
            if (production != null && production.IsInsidePending(host.SelfExecutablePath)) return production;
            return candidate;
        }
    }
}
