/*
 * Holds the plain records the download layer passes around: the identity of one object to fetch
 * (DownloadSpec), one opened HTTP response (DownloadResponse), the pause/cancel signal a run hands
 * to its transport (DownloadControl), a transport failure tagged with its kind
 * (DownloadTransportException), and the progress report a run publishes (DownloadProgressSnapshot).
 */
using System;
using System.IO;
using System.Threading;

namespace Bribetro.LostArkManager.Download
{
    /// <summary>
    /// One object of a plan. ExpectedBytes and ExpectedSha256 (uppercase hex) are the identity the
    /// finished object must have; FileName is its name inside the cache.
    /// </summary>
    internal sealed class DownloadSpec
    {
        internal string ComponentId;
        internal string Label;
        internal string Url;
        internal string FileName;
        internal long ExpectedBytes;
        internal string ExpectedSha256;
    }

    /// <summary>
    /// The status line and headers of one GET as the server sent them, plus its body. Nothing here
    /// is validated: the engine checks status, ranges, encoding, length and hash. ContentLength is -1
    /// when the header is absent.
    /// </summary>
    internal sealed class DownloadResponse : IDisposable
    {
        private readonly IDisposable owner;

        internal DownloadResponse(int statusCode, long contentLength, string contentRange, string contentEncoding,
            string eTag, Uri responseUri, Stream body, DownloadSourceKind source, IDisposable owner = null)
        {
            StatusCode = statusCode; ContentLength = contentLength; ContentRange = contentRange;
            ContentEncoding = contentEncoding; ETag = eTag; ResponseUri = responseUri; Body = body; Source = source;
            this.owner = owner;
        }

        internal int StatusCode { get; }
        internal long ContentLength { get; }
        internal string ContentRange { get; }
        internal string ContentEncoding { get; }
        internal string ETag { get; }
        internal Uri ResponseUri { get; }
        internal Stream Body { get; }
        internal DownloadSourceKind Source { get; }

        /// <summary>
        /// Closes the body and then the HTTP response it came from (owner), which releases the
        /// connection. Both tolerate a second call.
        /// </summary>
        public void Dispose()
        {
            if (Body != null) Body.Dispose();
            if (owner != null) owner.Dispose();
        }
    }

    /// <summary>
    /// The stop signal of one run segment. The engine creates one when it starts or resumes a
    /// transfer and calls RequestPause or RequestCancel on it; the transport and the body reads call
    /// ThrowIfInterrupted, and the transport also aborts a request still waiting for its response
    /// through Token. A signal once raised stays raised, so a resume takes a new DownloadControl.
    /// </summary>
    internal sealed class DownloadControl
    {
        private readonly CancellationTokenSource interrupt = new CancellationTokenSource();
        private volatile bool cancelRequested;

        internal CancellationToken Token { get { return interrupt.Token; } }

        internal void RequestPause() { interrupt.Cancel(); }

        internal void RequestCancel() { cancelRequested = true; interrupt.Cancel(); }

        internal void ThrowIfInterrupted()
        {
            if (interrupt.IsCancellationRequested)
                throw new OperationCanceledException(cancelRequested ? "下载已取消" : "下载已暂停", interrupt.Token);
        }
    }

    /// <summary>
    /// A transfer failure classified for the engine, which decides by Kind whether to retry, try
    /// the secondary source or fail the run. HttpStatus is the response status, or 0 when no HTTP
    /// response was received.
    /// </summary>
    internal sealed class DownloadTransportException : IOException
    {
        internal DownloadTransportException(DownloadFailureKind kind, string message)
            : this(kind, 0, message, null) { }

        internal DownloadTransportException(DownloadFailureKind kind, int httpStatus, string message, Exception inner)
            : base(message, inner)
        {
            Kind = kind; HttpStatus = httpStatus;
        }

        internal DownloadFailureKind Kind { get; }
        internal int HttpStatus { get; }
    }

    /// <summary>
    /// One progress report of a run. QueueIndex (0-based) and Label name the plan object the report
    /// is about; CompletedBytes is how many bytes of that object are done, so the bytes of the whole
    /// plan are the ExpectedBytes of the objects before QueueIndex plus CompletedBytes.
    /// BytesPerSecond is the current transfer rate (0 when nothing is transferring).
    /// </summary>
    internal sealed class DownloadProgressSnapshot
    {
        internal DownloadProgressSnapshot(DownloadRunState state, int queueIndex, string label, string message,
            long completedBytes, long bytesPerSecond)
        {
            State = state; QueueIndex = queueIndex; Label = label; Message = message;
            CompletedBytes = completedBytes; BytesPerSecond = bytesPerSecond;
        }

        internal DownloadRunState State { get; }
        internal int QueueIndex { get; }
        internal string Label { get; }
        internal string Message { get; }
        internal long CompletedBytes { get; }
        internal long BytesPerSecond { get; }
    }
}
