/*
 * Settles which self-update root a start of the launcher works on. The launcher's own root is the
 * default; a copy that runs from the standing Manager's pending tree was staged by that Manager's
 * update and belongs to its root.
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
