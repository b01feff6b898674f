/*
 * Says whether manager update data came from the network, a cache, or was unavailable. It also
 * fetches the ManagerManifestV1 document as raw bytes under a cancellation token.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using Bribetro.LostArkManager.Download;

namespace Bribetro.LostArkManager.Update
{
    internal enum ManagerUpdateSourceKind
    {
        Network=0,
        Cache=1,
        Unavailable=2
    }

    internal interface IManagerManifestV1Transport
    {
        byte[] Fetch(CancellationToken cancellationToken);
    }
}
