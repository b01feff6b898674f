/*
 * Names where a candidate client root came from, with Remembered as the zero value. It also
 * supplies a registry snapshot and the list of fixed-drive roots that are searched for candidates.
 */
using System.Collections.Generic;
using System.Security.Principal;
using Bribetro.LostArkManager.Catalog;

namespace Bribetro.LostArkManager.Startup
{
    internal enum ClientRootCandidateSource
    {
        Remembered=0,
        DefaultPath=1,
        VkPlayRegistry=2,
        VkPlayConfiguration=3,
        CommonFixedDrivePath=4
    }

    internal interface IClientRootRegistryReader
    {
        ClientRootRegistrySnapshot Read();
    }

    internal interface IClientRootFixedDriveProvider
    {
        IEnumerable<string> EnumerateFixedDriveRoots();
    }
}
