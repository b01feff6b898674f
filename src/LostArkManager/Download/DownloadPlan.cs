/*
 * Holds a download plan as it was frozen at start (DownloadPlanProjection), which callers use to
 * turn a progress report into plan-wide byte counts and to refuse reports that do not belong to
 * the plan, and the outcome of a run: one DownloadObjectResult per planned object, in plan order,
 * inside a DownloadPlanResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Bribetro.LostArkManager.Download
{
    internal sealed class DownloadPlanProjection
    {
        private readonly DownloadSpec[] specs;

        private DownloadPlanProjection(DownloadSpec[] specs)
        {
            this.specs = specs;
            long total = 0;
            foreach (DownloadSpec spec in specs) total = checked(total + spec.ExpectedBytes);
            TotalBytes = total;
        }

        /// <summary>Copies every spec, so later changes to the caller's objects do not reach the plan.</summary>
        internal static DownloadPlanProjection Freeze(IEnumerable<DownloadSpec> specs)
        {
            if (specs == null) throw new ArgumentNullException("specs");
            List<DownloadSpec> copies = new List<DownloadSpec>();
            foreach (DownloadSpec spec in specs)
            {
                if (spec == null) throw new ArgumentException("下载计划含有空项", "specs");
                copies.Add(Copy(spec));
            }
            return new DownloadPlanProjection(copies.ToArray());
        }

        internal int Count { get { return specs.Length; } }

        /// <summary>A copy of the frozen spec.</summary>
        internal DownloadSpec this[int index] { get { return Copy(specs[index]); } }

        internal long TotalBytes { get; }

        /// <summary>
        /// The expected bytes of the objects before the report's object plus the bytes done of that
        /// object; a Completed report counts its object as whole.
        /// </summary>
        internal long CompletedBytes(DownloadProgressSnapshot progress)
        {
            if (progress == null) throw new ArgumentNullException("progress");
            int index = Math.Max(0, Math.Min(progress.QueueIndex, specs.Length));
            long done = 0;
            for (int i = 0; i < index; i++) done += specs[i].ExpectedBytes;
            if (index == specs.Length) return done;
            long current = progress.State == DownloadRunState.Completed ? specs[index].ExpectedBytes : progress.CompletedBytes;
            return done + Math.Max(0, Math.Min(current, specs[index].ExpectedBytes));
        }

        /// <summary>Null when the report fits the plan; otherwise what does not fit.</summary>
        internal string DescribeMismatch(DownloadProgressSnapshot progress)
        {
            if (progress == null) return "进度报告为空";
            if (progress.QueueIndex < 0 || progress.QueueIndex >= specs.Length)
                return "队列序号 " + progress.QueueIndex.ToString(CultureInfo.InvariantCulture) + " 超出冻结计划（共 "
                    + specs.Length.ToString(CultureInfo.InvariantCulture) + " 项）";
            DownloadSpec spec = specs[progress.QueueIndex];
            string position = "第 " + (progress.QueueIndex + 1).ToString(CultureInfo.InvariantCulture) + " 项";
            if (!string.Equals(progress.Label, spec.Label, StringComparison.Ordinal))
                return position + "的名称与冻结计划不符";
            if (progress.CompletedBytes < 0 || progress.CompletedBytes > spec.ExpectedBytes)
                return position + "的已完成字节数超出预期大小";
            return null;
        }

        private static DownloadSpec Copy(DownloadSpec spec)
        {
            return new DownloadSpec
            {
                ComponentId = spec.ComponentId, Label = spec.Label, Url = spec.Url, FileName = spec.FileName,
                ExpectedBytes = spec.ExpectedBytes, ExpectedSha256 = spec.ExpectedSha256
            };
        }
    }

    /// <summary>
    /// One planned object after a run. A Completed object has its verified length, uppercase
    /// SHA-256 and committed path; CacheHit says it was already in the cache and nothing was
    /// requested. An object the run did not complete has State Failed or Cancelled (the one the
    /// run stopped at) or Idle (not reached), with no path or hash.
    /// </summary>
    internal sealed class DownloadObjectResult
    {
        internal DownloadObjectResult(string finalPath, long bytes, string sha256, DownloadRunState state, bool cacheHit)
        {
            FinalPath = finalPath; Bytes = bytes; Sha256 = sha256; State = state; CacheHit = cacheHit;
        }

        internal string FinalPath { get; }
        internal long Bytes { get; }
        internal string Sha256 { get; }
        internal DownloadRunState State { get; }
        internal bool CacheHit { get; }
    }

    /// <summary>
    /// The end of one run: Completed, Failed or Cancelled, a Chinese message unless it completed,
    /// and exactly one object result per planned spec in plan order.
    /// </summary>
    internal sealed class DownloadPlanResult
    {
        internal DownloadPlanResult(DownloadRunState state, string errorMessage, IList<DownloadObjectResult> objects)
        {
            State = state; ErrorMessage = errorMessage; Objects = objects;
        }

        internal DownloadRunState State { get; }
        internal string ErrorMessage { get; }
        internal IList<DownloadObjectResult> Objects { get; }
    }
}
