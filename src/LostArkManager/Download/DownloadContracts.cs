/*
 * Declares the shared vocabulary of the download layer: why a transfer failed, which of two
 * sources served it, and the lifecycle states of a run. It also holds the contracts for receiving
 * progress snapshots, opening a response at a resume offset, and switching a two-source transport
 * to its secondary source.
 */
using System.Threading;
using Bribetro.LostArkManager;

namespace Bribetro.LostArkManager.Download
{
    internal enum DownloadFailureKind
    {
        NameResolution,
        ConnectFailure,
        Timeout,
        ReceiveFailure,
        TlsFailure,
        TemporaryHttp,
        NotFound,
        ProtocolFailure,
        IntegrityFailure,
        LocalFailure
    }

    internal enum DownloadSourceKind
    {
        Oracle,
        R2,
        /// <summary>
        /// Primary and Mirror are aliases with the same underlying values as Oracle and R2, so each
        /// alias compares equal to its partner.
        /// </summary>
        Primary = Oracle,
        Mirror = R2
    }

    internal enum DownloadRunState
    {
        Idle,
        Preparing,
        Downloading,
        Pausing,
        Paused,
        Verifying,
        Committing,
        Completed,
        Cancelled,
        Failed
    }

    internal interface IDownloadObserver
    {
        void Report(DownloadProgressSnapshot snapshot);
    }

    internal interface IDownloadTransport
    {
        DownloadResponse Open(DownloadSpec spec,long resumeOffset,string ifRange,DownloadControl control);
    }

    internal interface IDualSourceDownloadTransport
    {
        DownloadSourceKind CurrentSource { get; }
        void ResetForOperation();
        bool TryActivateSecondary(DownloadTransportException failure);
    }

}
