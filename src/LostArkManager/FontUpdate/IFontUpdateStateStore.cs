/*
 * Persists what the font updater has seen and installed. Load returns the saved client state,
 * RecordSeen stores a manifest ordinal with its payload SHA-256, and RecordInstalled stores the
 * chosen download. Both record methods return a bool result.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;
using Bribetro.LostArkManager.Startup;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.VoiceUpdate;

namespace Bribetro.LostArkManager.FontUpdate
{
    internal interface IFontUpdateStateStore
    {
        FontUpdateClientState Load();
        bool RecordSeen(long ordinal,string manifestPayloadSha256);
        bool RecordInstalled(FontUpdateDownloadSelection selection);
    }
}
