/*
 * Keeps one file's outcome per VoiceSampleItem, and gathers counters, flags, texts, those items
 * and disk facts into one VoiceSampleSnapshot, whose Copy hands callers a separate state object.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Linq; using System.Security.Cryptography; using System.Text; using System.Text.RegularExpressions; using System.Web.Script.Serialization; namespace Bribetro.UI2Prototype { internal sealed class VoiceSampleItem { public string path, outcome, reason; public bool liveCommitted; }
/// <summary>
/// Defaults describe a disabled state: phase "Disabled", directoryGeneration 1, and empty rather
/// than null arrays.
/// </summary>
internal sealed class VoiceSampleSnapshot { public int revision, directoryGeneration=1, activityOrder, checkGeneration, totalFiles, processedFiles, matchedFiles, managedFiles, conflicts, failed, pendingFiles; public bool enabled, realGame, active, awaitingConfirmation, canRestore, canRecover, factsKnown; public string phase="Disabled", kind="", operationId="", sourceDownloadId="", clientRoot="", stateRoot="", manifestSha256="", version="", displayVersion="", message="语音操作当前不可用。", confirmationToken="", outcome="", currentFile="", warning="", diagnostic=""; public VoiceSampleItem[] items=new VoiceSampleItem[0]; public VoiceDiskFact[] disk=new VoiceDiskFact[0];
 /// <summary>
 /// Only the items array is new; its VoiceSampleItem objects and the disk array stay shared with
 /// the original.
 /// </summary>
 internal VoiceSampleSnapshot Copy(){VoiceSampleSnapshot c=(VoiceSampleSnapshot)MemberwiseClone();c.items=items.ToArray();return c;} } }
