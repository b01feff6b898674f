using System.Security.Cryptography;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.Update;
using Bribetro.LostArkManager.VoiceUpdate;
using Bribetro.LostArkManager.VoiceInstall;
using Bribetro.LostArkManager.Startup;

namespace Bribetro.LostArkManager.FontUpdate
{
    /// <summary>
    /// Unknown is the zero value, so a verdict that is never assigned reads as Unknown. The other
    /// enums here describe whether a font check used the embedded catalog or a signed remote
    /// source, and why it fell back.
    /// </summary>
    internal enum FontTargetVerdict
    {
        Unknown=0,
        UpToDate=1,
        UpdateAvailable=2,
        TargetAbsent=3
    }

    internal enum FontUpdateSourceKind
    {
        EmbeddedCatalog=0,
        SignedRemote=1
    }

    internal enum FontUpdateCheckState
    {
        Verified=0,
        EmbeddedFallback=1
    }

    internal enum FontUpdateFallbackReason
    {
        None=0,
        TrustAnchorUnavailable=1,
        NetworkUnavailable=2,
        ProtocolRejected=3,
        ManifestRejected=4,
        StatePersistenceUnavailable=5
    }

}
