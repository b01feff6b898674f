/*
 * Fetches the VoiceManifestV2 document as raw bytes under a cancellation token, and records
 * whether the manifest came from the network, a cache, or neither.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.Catalog;
using Bribetro.LostArkManager.VoiceInstall;

namespace Bribetro.LostArkManager.VoiceUpdate
{
    internal interface IVoiceManifestV2Transport
    {
        byte[] Fetch(CancellationToken cancellationToken);
    }

    internal enum VoiceManifestV2SourceKind
    {
        Network=0,
        Cache=1,
        Unavailable=2
    }
}
