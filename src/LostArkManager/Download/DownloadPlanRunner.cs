/*
 * Runs a frozen download plan on one background thread, one object at a time in plan order. A
 * complete object already in the cache is re-hashed and reused without a request; otherwise the
 * object is fetched into its partial file, resumed with If-Range under the strong ETag recorded
 * for that partial, checked (status, Content-Range, no Content-Encoding, never more than the
 * expected bytes), verified by length and SHA-256 and only then renamed to its final path. Pause
 * stops the transfer at the next read and keeps the partial; Resume continues it; Cancel removes
 * the plan's partial files. Progress and Finished are raised from the worker thread, never while
 * the runner's own lock is held, so callers may call back into the runner from their handlers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Bribetro.LostArkManager.Download
{
    internal sealed class DownloadPlanRunner : IDisposable
    {
        /// <summary>
        /// A temporary network failure is tried again twice, after 1 s and then 2 s, resuming
        /// from what the partial file already holds.
        /// </summary>
        private const int RetryLimit = 2;
        private const int RetryDelayMilliseconds = 1000;
        private const int BufferBytes = 81920;
        private const int ReportIntervalMilliseconds = 250;
        private const int MaximumETagBytes = 1024;
        private const int DisposeWaitMilliseconds = 2000;

        private readonly CachePathPolicy cache;
        private readonly IDownloadTransport transport;
        private readonly object gate = new object();
        private DownloadPlanProjection frozen;
        private DownloadControl control;
        private Thread worker;
        private bool started, paused, cancelRequested, finished, disposed;
        // Touched by the worker thread only.
        private DownloadObjectResult[] results;
        private int current;
        private long currentDone;
        private bool secondaryTried;

        internal event Action<DownloadProgressSnapshot> Progress;
        internal event Action<DownloadPlanResult> Finished;

        internal DownloadPlanRunner(CachePathPolicy cache, IDownloadTransport transport)
        {
            if (cache == null) throw new ArgumentNullException("cache");
            if (transport == null) throw new ArgumentNullException("transport");
            this.cache = cache; this.transport = transport;
        }

        /// <summary>Freezes a copy of the plan and starts the worker. A runner runs one plan once.</summary>
        internal void Start(IEnumerable<DownloadSpec> plan)
        {
            DownloadPlanProjection copy = DownloadPlanProjection.Freeze(plan);
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException("DownloadPlanRunner");
                if (started) throw new InvalidOperationException("下载计划已经启动过");
                frozen = copy; results = new DownloadObjectResult[copy.Count];
                control = new DownloadControl(); started = true;
                worker = new Thread(Run) { IsBackground = true, Name = "BRIBETRO download plan" };
                worker.Start();
            }
        }

        /// <summary>Asks the worker to stop at its next read or step; it then reports Paused.</summary>
        internal void Pause()
        {
            lock (gate)
            {
                if (!started || paused || cancelRequested || finished || disposed) return;
                control.RequestPause();
            }
        }

        /// <summary>Continues a paused run with a fresh control; ignored unless Paused.</summary>
        internal void Resume()
        {
            lock (gate)
            {
                if (!paused || cancelRequested || finished || disposed) return;
                paused = false;
                control = new DownloadControl();
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>Stops the run, running or paused; the worker then cleans up and raises Finished.</summary>
        internal void Cancel()
        {
            lock (gate)
            {
                if (!started || cancelRequested || finished || disposed) return;
                cancelRequested = true;
                control.RequestCancel();
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>
        /// Stops a running transfer and raises no further event; the partial file and its ETag are
        /// kept, so a later run of the same object can resume. Waits briefly for the worker.
        /// </summary>
        public void Dispose()
        {
            Thread running;
            lock (gate)
            {
                if (disposed) return;
                disposed = true;
                if (control != null) control.RequestPause();
                Monitor.PulseAll(gate);
                running = worker;
            }
            if (running != null && running != Thread.CurrentThread) running.Join(DisposeWaitMilliseconds);
        }

        private void Run()
        {
            DownloadRunState end;
            string message = null;
            try { end = RunPlan(); }
            catch (Exception error)
            {
                end = DownloadRunState.Failed;
                message = error is DownloadTransportException ? error.Message : "下载失败：" + error.Message;
            }
            if (end == DownloadRunState.Idle) return;
            if (end == DownloadRunState.Cancelled) { message = RemovePartials(); currentDone = 0; }
            DownloadObjectResult[] objects = new DownloadObjectResult[frozen.Count];
            for (int i = 0; i < objects.Length; i++)
                objects[i] = results[i] ?? new DownloadObjectResult(null, 0, null,
                    i == current ? end : DownloadRunState.Idle, false);
            try
            {
                if (end != DownloadRunState.Completed) Report(end, message, currentDone, 0);
            }
            finally
            {
                Action<DownloadPlanResult> handler;
                lock (gate) { finished = true; handler = disposed ? null : Finished; }
                if (handler != null) handler(new DownloadPlanResult(end, message, Array.AsReadOnly(objects)));
            }
        }

        /// <summary>
        /// Returns Completed or Cancelled, or Idle when the runner was disposed; a failure throws.
        /// A pause surfaces as an exception while the control is interrupted; the worker then
        /// reports Paused and waits for Resume, Cancel or Dispose.
        /// </summary>
        private DownloadRunState RunPlan()
        {
            IDualSourceDownloadTransport dual = transport as IDualSourceDownloadTransport;
            if (dual != null) dual.ResetForOperation();
            for (current = 0; current < frozen.Count; current++)
            {
                while (true)
                {
                    DownloadControl segment;
                    lock (gate)
                    {
                        if (cancelRequested) return DownloadRunState.Cancelled;
                        if (disposed) return DownloadRunState.Idle;
                        segment = control;
                    }
                    try
                    {
                        results[current] = RunObject(frozen[current], segment);
                        break;
                    }
                    catch (Exception) when (segment.Token.IsCancellationRequested)
                    {
                        lock (gate)
                        {
                            if (cancelRequested) return DownloadRunState.Cancelled;
                            if (disposed) return DownloadRunState.Idle;
                            paused = true;
                        }
                        Report(DownloadRunState.Paused, "下载已暂停：" + frozen[current].Label, currentDone, 0);
                        lock (gate) { while (paused && !cancelRequested && !disposed) Monitor.Wait(gate); }
                    }
                }
            }
            lock (gate)
            {
                if (cancelRequested) return DownloadRunState.Cancelled;
                if (disposed) return DownloadRunState.Idle;
            }
            return DownloadRunState.Completed;
        }

        private DownloadObjectResult RunObject(DownloadSpec spec, DownloadControl control)
        {
            currentDone = 0;
            Report(DownloadRunState.Preparing, "正在准备：" + spec.Label, 0, 0);
            CacheObjectPaths paths = cache.Prepare(spec);
            control.ThrowIfInterrupted();
            Directory.CreateDirectory(paths.ObjectDirectory);
            if (File.Exists(paths.FinalPath))
            {
                Report(DownloadRunState.Verifying, "正在复核已缓存的文件：" + spec.Label, 0, 0);
                string cached = HashWithLength(paths.FinalPath, spec.ExpectedBytes, control);
                if (cached == spec.ExpectedSha256)
                {
                    DeletePartial(paths);
                    currentDone = spec.ExpectedBytes;
                    Report(DownloadRunState.Completed, "已复用完整缓存：" + spec.Label, spec.ExpectedBytes, 0);
                    return new DownloadObjectResult(paths.FinalPath, spec.ExpectedBytes, cached, DownloadRunState.Completed, true);
                }
                // A final object that does not verify is not this object; it is fetched again.
                File.Delete(paths.FinalPath);
            }
            Transfer(spec, paths, control);
            Report(DownloadRunState.Verifying, "正在校验大小与 SHA-256：" + spec.Label, spec.ExpectedBytes, 0);
            string actual = HashWithLength(paths.PartialPath, spec.ExpectedBytes, control);
            if (actual != spec.ExpectedSha256)
            {
                DeletePartial(paths);
                throw new DownloadTransportException(DownloadFailureKind.IntegrityFailure,
                    "下载内容的大小或 SHA-256 与预期不符，已丢弃：" + spec.Label);
            }
            // From here on nothing is interrupted: the verified partial becomes the final object.
            Report(DownloadRunState.Committing, "正在提交到缓存：" + spec.Label, spec.ExpectedBytes, 0);
            File.Move(paths.PartialPath, paths.FinalPath);
            DeleteIfExists(paths.ETagPath);
            currentDone = spec.ExpectedBytes;
            Report(DownloadRunState.Completed, "已完成：" + spec.Label, spec.ExpectedBytes, 0);
            return new DownloadObjectResult(paths.FinalPath, spec.ExpectedBytes, actual, DownloadRunState.Completed, false);
        }

        /// <summary>
        /// Fetches the rest of the object into the partial file, retrying temporary failures and,
        /// once per run, asking a two-source transport to switch to its secondary source.
        /// </summary>
        private void Transfer(DownloadSpec spec, CacheObjectPaths paths, DownloadControl control)
        {
            int attempt = 0;
            while (true)
            {
                try
                {
                    TransferOnce(spec, paths, control);
                    return;
                }
                catch (DownloadTransportException failure) when (failure.Kind == DownloadFailureKind.IntegrityFailure)
                {
                    DeletePartial(paths);
                    throw;
                }
                catch (DownloadTransportException failure) when (!control.Token.IsCancellationRequested)
                {
                    if (IsTemporary(failure.Kind) && attempt < RetryLimit)
                    {
                        attempt++;
                        control.Token.WaitHandle.WaitOne(RetryDelayMilliseconds * attempt);
                        control.ThrowIfInterrupted();
                        continue;
                    }
                    IDualSourceDownloadTransport dual = transport as IDualSourceDownloadTransport;
                    if (dual != null && !secondaryTried)
                    {
                        secondaryTried = true;
                        if (dual.TryActivateSecondary(failure)) { attempt = 0; continue; }
                    }
                    throw;
                }
            }
        }

        private static bool IsTemporary(DownloadFailureKind kind)
        {
            return kind == DownloadFailureKind.TemporaryHttp || kind == DownloadFailureKind.Timeout
                || kind == DownloadFailureKind.ConnectFailure || kind == DownloadFailureKind.ReceiveFailure;
        }

        /// <summary>
        /// One request. The partial is resumed only with the strong ETag recorded for it; a 200,
        /// a 206 under another ETag or a 416 to a ranged request starts the object again from 0.
        /// </summary>
        private void TransferOnce(DownloadSpec spec, CacheObjectPaths paths, DownloadControl control)
        {
            long expected = spec.ExpectedBytes;
            using (FileStream file = CacheFileSafety.OpenOrCreateVerified(paths.PartialPath, FileAccess.ReadWrite,
                FileShare.None, BufferBytes, FileOptions.None))
            {
                long offset = file.Length;
                string etag = offset > 0 ? ReadETag(paths) : null;
                if (offset > expected || (offset > 0 && !HttpDownloadTransport.IsStrongETag(etag))) { offset = 0; etag = null; }
                currentDone = offset;
                if (offset == expected) return;
                bool restarted = false;
                while (true)
                {
                    DownloadResponse response;
                    try { response = transport.Open(spec, offset, etag, control); }
                    catch (DownloadTransportException failure) when (failure.HttpStatus == 416 && offset > 0 && !restarted)
                    {
                        restarted = true; offset = 0; etag = null;
                        continue;
                    }
                    using (response)
                    {
                        control.ThrowIfInterrupted();
                        if (!string.IsNullOrEmpty(response.ContentEncoding))
                            throw Protocol("下载响应带有内容编码（" + response.ContentEncoding + "）：" + spec.Label);
                        if (response.StatusCode == 206)
                        {
                            if (offset == 0) throw Protocol("服务器返回了未请求的部分内容：" + spec.Label);
                            if (!string.Equals(response.ETag, etag, StringComparison.Ordinal))
                            {
                                if (restarted) throw Protocol("服务器的 ETag 在续传时发生变化：" + spec.Label);
                                restarted = true; offset = 0; etag = null;
                                continue;
                            }
                            RequireContentRange(response.ContentRange, offset, expected, spec.Label);
                        }
                        else if (response.StatusCode == 200) offset = 0;
                        else throw Protocol("下载服务器返回了意外的状态 " + response.StatusCode.ToString(CultureInfo.InvariantCulture) + "：" + spec.Label);
                        if (response.ContentLength >= 0 && offset + response.ContentLength != expected)
                            throw Protocol("下载响应长度与预期大小不符：" + spec.Label);
                        if (offset == 0)
                        {
                            // The old bytes go first, then the new ETag is recorded, so the partial
                            // never holds bytes under an ETag they did not come with.
                            file.SetLength(0);
                            WriteETag(paths, response.ETag);
                        }
                        file.SetLength(offset);
                        file.Position = offset;
                        Copy(response.Body, file, spec, offset, control);
                        return;
                    }
                }
            }
        }

        private void Copy(Stream body, FileStream file, DownloadSpec spec, long offset, DownloadControl control)
        {
            long expected = spec.ExpectedBytes, position = offset, received = 0, lastReport = 0;
            byte[] buffer = new byte[BufferBytes];
            Stopwatch clock = Stopwatch.StartNew();
            currentDone = position;
            Report(DownloadRunState.Downloading, Downloading(spec, position), position, 0);
            while (true)
            {
                control.ThrowIfInterrupted();
                int read;
                try { read = body.Read(buffer, 0, buffer.Length); }
                catch (Exception error) when (error is IOException || error is WebException || error is ObjectDisposedException)
                {
                    control.ThrowIfInterrupted();
                    throw new DownloadTransportException(DownloadFailureKind.ReceiveFailure, 0, "下载连接中断：" + spec.Label, error);
                }
                if (read <= 0) break;
                if (read > expected - position)
                    throw new DownloadTransportException(DownloadFailureKind.IntegrityFailure, "下载内容超出预期大小，已丢弃：" + spec.Label);
                file.Write(buffer, 0, read);
                position += read; received += read; currentDone = position;
                long elapsed = clock.ElapsedMilliseconds;
                if (elapsed - lastReport >= ReportIntervalMilliseconds || position == expected)
                {
                    lastReport = elapsed;
                    Report(DownloadRunState.Downloading, Downloading(spec, position), position, received * 1000 / Math.Max(1, elapsed));
                }
            }
            file.Flush(true);
            if (position != expected)
                throw new DownloadTransportException(DownloadFailureKind.ReceiveFailure, "下载连接提前结束：" + spec.Label);
        }

        private static string Downloading(DownloadSpec spec, long position)
        {
            return "正在下载 " + spec.Label + "：" + DownloadCacheEngine.FormatBytes(position) + " / "
                + DownloadCacheEngine.FormatBytes(spec.ExpectedBytes);
        }

        /// <summary>A 206 must continue exactly at the offset of an object of the expected size.</summary>
        private static void RequireContentRange(string value, long offset, long expected, string label)
        {
            long start, end, total;
            string text = value == null ? "" : value.Trim();
            int dash = text.IndexOf('-'), slash = text.IndexOf('/');
            if (!text.StartsWith("bytes ", StringComparison.OrdinalIgnoreCase) || dash < 0 || slash < dash
                || !long.TryParse(text.Substring(6, dash - 6).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out start)
                || !long.TryParse(text.Substring(dash + 1, slash - dash - 1).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out end)
                || !long.TryParse(text.Substring(slash + 1).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out total))
                throw Protocol("续传响应的 Content-Range 无效：" + label);
            if (start != offset || total != expected || end < start || end >= total)
                throw Protocol("续传响应的 Content-Range 与断点不符：" + label);
        }

        private static DownloadTransportException Protocol(string message)
        {
            return new DownloadTransportException(DownloadFailureKind.ProtocolFailure, message);
        }

        /// <summary>Uppercase SHA-256 of the file, or null when its length is not the expected one.</summary>
        private static string HashWithLength(string path, long expected, DownloadControl control)
        {
            using (FileStream stream = CacheFileSafety.OpenVerified(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                BufferBytes, FileOptions.SequentialScan))
            using (SHA256 sha = SHA256.Create())
            {
                if (stream.Length != expected) return null;
                byte[] buffer = new byte[BufferBytes];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    control.ThrowIfInterrupted();
                    sha.TransformBlock(buffer, 0, read, null, 0);
                }
                sha.TransformFinalBlock(buffer, 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "");
            }
        }

        private static string ReadETag(CacheObjectPaths paths)
        {
            if (!File.Exists(paths.ETagPath)) return null;
            using (FileStream stream = CacheFileSafety.OpenVerified(paths.ETagPath, FileMode.Open, FileAccess.Read,
                FileShare.Read, 256, FileOptions.None))
            {
                if (stream.Length > MaximumETagBytes) return null;
                using (StreamReader reader = new StreamReader(stream, Encoding.ASCII)) return reader.ReadToEnd();
            }
        }

        /// <summary>Records a strong ETag for the partial; any other value removes the record.</summary>
        private static void WriteETag(CacheObjectPaths paths, string etag)
        {
            if (!HttpDownloadTransport.IsStrongETag(etag)) { DeleteIfExists(paths.ETagPath); return; }
            byte[] bytes = Encoding.ASCII.GetBytes(etag);
            using (FileStream stream = CacheFileSafety.OpenOrCreateVerified(paths.ETagPath, FileAccess.Write,
                FileShare.None, 256, FileOptions.None))
            {
                stream.SetLength(0);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
        }

        private static void DeletePartial(CacheObjectPaths paths)
        {
            DeleteIfExists(paths.PartialPath);
            DeleteIfExists(paths.ETagPath);
        }

        private static void DeleteIfExists(string path)
        {
            if (File.Exists(path)) File.Delete(path);
        }

        /// <summary>
        /// After a cancel: removes the partial file and ETag record of every planned object.
        /// Committed final objects are never touched. Returns the Cancelled message.
        /// </summary>
        private string RemovePartials()
        {
            string failure = null;
            for (int i = 0; i < frozen.Count; i++)
            {
                try { DeletePartial(cache.Prepare(frozen[i])); }
                catch (InvalidDataException) { }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { failure = error.Message; }
            }
            return failure == null ? "下载已取消，未完成的部分文件已清理。" : "下载已取消，但部分文件未能清理：" + failure;
        }

        /// <summary>
        /// Raises Progress outside the lock. The report names the current object (the last one
        /// once the plan has run through), so it always fits the frozen plan.
        /// </summary>
        private void Report(DownloadRunState state, string message, long done, long bytesPerSecond)
        {
            Action<DownloadProgressSnapshot> handler;
            lock (gate) { if (disposed) return; handler = Progress; }
            if (handler == null || frozen.Count == 0) return;
            int index = Math.Min(current, frozen.Count - 1);
            DownloadSpec spec = frozen[index];
            if (current >= frozen.Count) done = spec.ExpectedBytes;
            handler(new DownloadProgressSnapshot(state, index, spec.Label, message,
                Math.Max(0, Math.Min(done, spec.ExpectedBytes)), bytesPerSecond));
        }
    }
}
