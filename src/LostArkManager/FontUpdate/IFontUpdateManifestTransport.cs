/*
 * Fetches the font update manifest under a cancellation token, returning a response object rather
 * than raw bytes.
 */
using System.Threading;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.Update;
using Bribetro.LostArkManager.VoiceUpdate;
using Bribetro.LostArkManager.VoiceInstall;
using Bribetro.LostArkManager.Startup;

namespace Bribetro.LostArkManager.FontUpdate
{
    internal interface IFontUpdateManifestTransport
    {
        FontUpdateManifestResponse Fetch(CancellationToken cancellationToken);
    }
}
