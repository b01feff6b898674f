/*
 * Checks and routes JSON messages from the embedded web page, answering each on the same channel.
 * Receive filters by document origin, size and JSON shape, handles the one-time uiHello handshake
 * that creates the session id, then checks request id, session and payload before switching on the
 * type to call the host, its sub-services or the FakeInstallService. Each accepted request gets
 * one serialized reply, cached by id, so a repeated id gets the same text back. Actions that
 * change the window or page go to host.Schedule only after that reply is sent. NewNavigation
 * clears the session, the reply cache and the id history, so a fresh page must handshake again.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace Bribetro.UI2Prototype {
    internal sealed class BridgeDispatcher {
        private readonly PrototypeHost host;
        private readonly FakeInstallService service;
        private readonly EvidenceLog log;
        /// <summary>
        /// Both limits apply to parsing incoming messages and to serializing replies through this
        /// instance; the length is not capped here, because Receive already refuses incoming text
        /// over 16 KiB and a reply or event may be longer.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 8 };
        internal string SessionId { get; private set; }
        /// <summary>
        /// Reply cache keyed by request id; replyOrder keeps insertion order so RememberReply can
        /// evict the oldest entry once 512 are held.
        /// </summary>
        private readonly Dictionary<string, string> replies = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Queue<string> replyOrder = new Queue<string>();
        /// <summary>
        /// Ids not in canonical b2-N form are remembered here one by one, while canonical ids are
        /// tracked only by the highest number seen, kept in lastRequestSequence.
        /// </summary>
        private readonly HashSet<string> opaqueRequestIds = new HashSet<string>(StringComparer.Ordinal);
        private long lastRequestSequence;
        internal BridgeDispatcher(PrototypeHost host, FakeInstallService service, EvidenceLog log) { this.host = host; this.service = service; this.log = log; }
        /// <summary>
        /// Resets every session-scoped piece: the three host services drop their session-bound
        /// state, SessionId becomes null so the next message must be a new uiHello, and sequence
        /// numbering restarts from zero.
        /// </summary>
        internal void NewNavigation() { host.ProgramUpdates.InvalidateSession(); host.Installs.InvalidateSession(); host.VoiceInstalls.InvalidateSession(); SessionId = null; replies.Clear(); replyOrder.Clear(); opaqueRequestIds.Clear(); lastRequestSequence = 0; }
        /// <summary>
        /// Makes each id usable once per session. A canonical id is b2- followed by a positive
        /// decimal with no sign, spaces or leading zeros, checked by rebuilding the string: b2-7
        /// passes, while b2-007 parses to 7 but fails the comparison and is treated as opaque.
        /// Canonical numbers must strictly increase, so after b2-7 both b2-7 and b2-5 are stale,
        /// b2-9 is admitted, and gaps are allowed.
        /// </summary>
        private bool AdmitRequest(string id) {
            long numeric;
            if (id.StartsWith("b2-", StringComparison.Ordinal) && long.TryParse(id.Substring(3), NumberStyles.None, CultureInfo.InvariantCulture, out numeric) && numeric > 0 && id == "b2-" + numeric.ToString(CultureInfo.InvariantCulture)) {
                if (numeric <= lastRequestSequence) { Reject(id, "STALE_REQUEST_ID"); return false; }
                lastRequestSequence = numeric;
            } else {
                if (opaqueRequestIds.Contains(id)) { Reject(id, "STALE_REQUEST_ID"); return false; }
                // Opaque ids are capped at 512 per session, and only NewNavigation empties the
                // set, so past the cap every new opaque id is refused until the next navigation.
                if (opaqueRequestIds.Count >= 512) { Reject(id, "REQUEST_LIMIT"); return false; }
                opaqueRequestIds.Add(id);
            }
            return true;
        }
        /// <summary>
        /// Runs only after the cache lookup missed, so the id is new. When the cache is full the
        /// oldest reply is dropped first, and a later repeat of that id falls through to
        /// AdmitRequest, which refuses it as stale.
        /// </summary>
        private void RememberReply(string id, string response) { if (replies.Count >= 512) replies.Remove(replyOrder.Dequeue()); replies.Add(id, response); replyOrder.Enqueue(id); }
        /// <summary>
        /// Always logged, but pushed to the page only once a handshake has produced a SessionId.
        /// </summary>
        internal void Event(string name, object data) { log.Write("event", new { type = name, data }); if (SessionId != null) Send(new { v = 1, type = name, sessionId = SessionId, data }); }
        private void Send(object value) { host.SendJson(json.Serialize(value)); }
        /// <summary>
        /// Returns null both when the key is missing and when its value is not a string.
        /// </summary>
        private static string StringValue(Dictionary<string, object> d, string key) { object v; return d.TryGetValue(key, out v) ? v as string : null; }
        /// <summary>
        /// Only forbids unknown keys and requires none of the allowed ones, so callers add
        /// ContainsKey or null checks for mandatory fields; an empty dictionary passes any list.
        /// </summary>
        private static bool Keys(Dictionary<string, object> d, params string[] allowed) { return d.Keys.All(k => allowed.Contains(k)); }
        /// <summary>
        /// With an id the rejection is an ok=false reply to that request; without one it becomes an
        /// error event, which reaches the page only when a session exists.
        /// </summary>
        private void Reject(string id, string code) { log.Write("bridgeRejected", new { id, code }); if (id != null) Send(new { v = 1, id, ok = false, error = new { code, message = "请求被拒绝：" + code } }); else Event("error", new { code, message = "请求被拒绝：" + code }); }
        /// <summary>
        /// Messages not from the trusted document are only logged and get no reply. Inside the try,
        /// a handler reports a bad request by throwing InvalidOperationException, whose message
        /// becomes the rejection code; any other exception is logged in full and reported as
        /// HOST_ERROR.
        /// </summary>
        internal void Receive(string source, string raw) {
            if (!PrototypeHost.IsDocument(source) || !host.IsTrustedDocument) { log.Write("bridgeRejected", new { code = "EXTERNAL_ORIGIN" }); return; }
            string id = null;
            try {
                if (raw == null || raw.Length > 16 * 1024) { Reject(null, "MESSAGE_TOO_LARGE"); return; }
                Dictionary<string, object> m;
                // Anything that is not a JSON object, such as an array or a bare number, yields
                // null from the cast and is refused like unparsable text.
                try { m = json.DeserializeObject(raw) as Dictionary<string, object>; } catch { Reject(null, "MALFORMED_JSON"); return; }
                if (m == null) { Reject(null, "MALFORMED_JSON"); return; }
                id = StringValue(m, "id"); string type = StringValue(m, "type"); object v;
                // v must deserialize as the integer 1, so a string "1" is refused.
                if (!m.TryGetValue("v", out v) || !(v is int) || (int)v != 1 || string.IsNullOrEmpty(type)) { Reject(id, "INVALID_REQUEST"); return; }
                if (type == "uiHello") {
                    // The handshake carries no id and is accepted once per session; a second
                    // uiHello, an extra key such as id, or a different uiBuild is refused.
                    if (!Keys(m, "v", "type", "uiBuild") || StringValue(m, "uiBuild") != "b2-m0-integration" || SessionId != null) { Reject(id, "INVALID_HANDSHAKE"); return; }
                    // The welcome bundles every state snapshot so the page can render without
                    // further requests; it is neither cached nor counted against request ids.
                    SessionId = Guid.NewGuid().ToString("N"); log.Write("uiHello", new { sessionId = SessionId }); Send(new { v = 1, type = "uiWelcome", sessionId = SessionId, hostVersion = host.HostVersion, bridgeVersion = 1, development = host.Development, distribution = host.Distribution, demoMode = host.DemoMode, downloadUiTest = host.DownloadUiTest, readOnlyState = host.ReadOnlyState, downloadState = host.DownloadState, installState = host.InstallState, voiceState = host.VoiceState, voiceInstallState = host.VoiceInstallState, programUpdateState = host.ProgramUpdateState, data = service.Snapshot() }); return;
                }
                // Ids are 1 to 80 letters, digits, hyphens or underscores, where letters include
                // any Unicode letter. A bad id is not echoed back, so its rejection goes out as an
                // error event.
                if (id == null || id.Length < 1 || id.Length > 80 || id.Any(c => !(char.IsLetterOrDigit(c) || c == '-' || c == '_'))) { Reject(null, "INVALID_REQUEST_ID"); return; }
                if (!Keys(m, "v", "id", "type", "sessionId", "payload")) { Reject(id, "INVALID_REQUEST"); return; }
                // Every request must carry the current session id, so messages from a page loaded
                // before the last navigation are refused.
                if (SessionId == null || StringValue(m, "sessionId") != SessionId) { Reject(id, "STALE_SESSION"); return; }
                string cached;
                // A repeated id gets the cached reply text without rerunning the handler or its
                // deferred action. This check comes before AdmitRequest, which would otherwise
                // refuse the id as stale.
                if (replies.TryGetValue(id, out cached)) { log.Write("duplicateRequest", new { id, type }); host.SendJson(cached); return; }
                // A missing payload counts as an empty object; a payload that is present but not
                // an object is refused.
                object rawPayload; Dictionary<string, object> p = m.TryGetValue("payload", out rawPayload) ? rawPayload as Dictionary<string, object> : new Dictionary<string, object>(); if (p == null) { Reject(id, "INVALID_PAYLOAD"); return; }
                // Admission comes before the handler runs, so an id is used up even if the handler
                // then throws; because failures are never cached, a retry with that id is refused
                // as stale.
                if (!AdmitRequest(id)) return;
                log.Write("request", new { id, type, sessionId = SessionId });
                // Outside demo mode the demo operations go through the shared exception path, so
                // the page receives DEMO_MODE_REQUIRED.
                if (!host.DemoMode && new[] { "fakeInstall", "confirmFakeInstall", "pauseFakeDownload", "resumeFakeDownload", "cancelFakeDownload" }.Contains(type)) throw new InvalidOperationException("DEMO_MODE_REQUIRED");
                // result stays an empty object for handlers that only act; after holds work that
                // must wait until the reply has been sent.
                object result = new object(); Action after = null;
                switch (type) {
                    case "personalWebsite": Empty(p); result = host.OpenPersonalWebsite(); break;
                    case "gemTool": Empty(p); result = host.OpenGemTool(); break;
                    case "moonTool": Empty(p); result = host.OpenMoonTool(); break;
                    case "getProgramUpdateState": Empty(p); result = host.ProgramUpdateState; break;
                    case "checkProgramUpdate": Empty(p); host.RequireProgramUpdateCommand(); host.ProgramUpdates.Check(); result = host.ProgramUpdateState; break;
                    case "downloadProgramUpdate": case "prepareProgramUpdate": case "pauseProgramUpdate": case "resumeProgramUpdate": case "cancelProgramUpdate":
                        // All five share the operationId check; only prepare also binds the
                        // operation to the session id.
                        host.RequireProgramUpdateCommand(); RequireOperationPayload(p); var operationId = StringValue(p, "operationId"); if (type == "downloadProgramUpdate") host.ProgramUpdates.Download(operationId); else if (type == "prepareProgramUpdate") host.ProgramUpdates.Prepare(operationId, SessionId); else if (type == "pauseProgramUpdate") host.ProgramUpdates.Pause(operationId); else if (type == "resumeProgramUpdate") host.ProgramUpdates.Resume(operationId); else host.ProgramUpdates.Cancel(operationId); result = host.ProgramUpdateState; break;
                    case "confirmProgramUpdate": case "declineProgramUpdate":
                        host.RequireProgramUpdateCommand(); if (!Keys(p, "token") || string.IsNullOrEmpty(StringValue(p, "token"))) throw new InvalidOperationException("INVALID_PAYLOAD"); if (type == "confirmProgramUpdate") host.ProgramUpdates.Confirm(StringValue(p, "token"), SessionId); else host.ProgramUpdates.Decline(StringValue(p, "token"), SessionId); result = host.ProgramUpdateState; break;
                    case "getVersion": Empty(p); result = new { hostVersion = host.HostVersion, assemblyName = "BRIBETRO.Manager.UI2B2Prototype", uiBuild = "b2-m0-integration", bridgeVersion = 1, auditedManagerBaseline = "6.5.8", baselineIsStatic = true }; break;
                    case "getAppState": Empty(p); result = host.DemoMode ? service.Snapshot() : host.ReadOnlyState; break;
                    case "getOperationState": Empty(p); result = service.Snapshot(); break;
                    case "getVoiceInstallState": Empty(p); result = host.VoiceInstallState; break;
                    case "prepareVoiceSampleInstall": case "prepareVoiceInstall":
                        // Only requires operationId to be a string, unlike
                        // RequireOperationPayload, so an empty string reaches Prepare.
                        host.RequireVoiceInstallCommand(type == "prepareVoiceSampleInstall"); if (!Keys(p, "operationId") || StringValue(p, "operationId") == null) throw new InvalidOperationException("INVALID_PAYLOAD"); host.VoiceInstalls.Prepare("install", StringValue(p, "operationId"), SessionId); result = host.VoiceInstallState; break;
                    case "prepareVoiceSampleRestore": case "prepareVoiceSampleRecovery": case "prepareVoiceRestore":
                        // The sample flag is true for both sample variants; only the recovery
                        // variant maps to recover, the other two to restore, and none takes an
                        // operation id.
                        host.RequireVoiceInstallCommand(type != "prepareVoiceRestore"); Empty(p); host.VoiceInstalls.Prepare(type == "prepareVoiceSampleRecovery" ? "recover" : "restore", null, SessionId); result = host.VoiceInstallState; break;
                    case "confirmVoiceSampleOperation": case "declineVoiceSampleOperation": case "confirmVoiceOperation": case "declineVoiceOperation":
                        // The sample flag comes from whether the type name contains Sample.
                        host.RequireVoiceInstallCommand(type.Contains("Sample")); if (!Keys(p, "token") || string.IsNullOrEmpty(StringValue(p, "token"))) throw new InvalidOperationException("INVALID_PAYLOAD"); if (type == "confirmVoiceSampleOperation" || type == "confirmVoiceOperation") host.VoiceInstalls.Confirm(StringValue(p, "token"), SessionId); else host.VoiceInstalls.Decline(StringValue(p, "token"), SessionId); result = host.VoiceInstallState; break;
                    case "getVoicePreparationState": Empty(p); result = host.VoiceState; break;
                    case "checkVoice": Empty(p); host.RequireVoiceCommand(); host.Voice.Check(); result = host.VoiceState; break;
                    // Keys alone would accept an empty payload, so generation is checked
                    // separately and must be an integer.
                    case "downloadVoice": host.RequireVoiceCommand(); if (!Keys(p, "generation") || !p.ContainsKey("generation") || !(p["generation"] is int)) throw new InvalidOperationException("INVALID_PAYLOAD"); host.Voice.Start((int)p["generation"]); result = host.VoiceState; break;
                    // The payload is checked before the command gate here, so a malformed request
                    // reports INVALID_PAYLOAD even when the command is not allowed.
                    case "pauseVoice": RequireOperationPayload(p); host.RequireVoiceCommand(); host.Voice.Pause(StringValue(p, "operationId")); result = host.VoiceState; break;
                    case "resumeVoice": RequireOperationPayload(p); host.RequireVoiceCommand(); host.Voice.Resume(StringValue(p, "operationId")); result = host.VoiceState; break;
                    case "cancelVoice": RequireOperationPayload(p); host.RequireVoiceCommand(); host.Voice.Cancel(StringValue(p, "operationId")); result = host.VoiceState; break;
                    case "getLocalizationState": Empty(p); result = host.DownloadState; break;
                    case "getSampleInstallState": Empty(p); result = host.InstallState; break;
                    // The sample variant passes true to the gate and the localization variant
                    // false; both need a non-empty operationId.
                    case "prepareSampleInstall": case "prepareLocalizationInstall": host.RequireInstallCommand(type == "prepareSampleInstall"); RequireOperationPayload(p); host.Installs.Prepare("install", StringValue(p, "operationId"), SessionId); result = host.InstallState; break;
                    case "prepareSampleRestore": case "prepareLocalizationRestore": host.RequireInstallCommand(type == "prepareSampleRestore"); Empty(p); host.Installs.Prepare("restore", null, SessionId); result = host.InstallState; break;
                    case "confirmSampleInstall": case "declineSampleInstall": case "confirmLocalizationInstall": case "declineLocalizationInstall":
                        host.RequireInstallCommand(type == "confirmSampleInstall" || type == "declineSampleInstall"); if (!Keys(p, "token") || string.IsNullOrEmpty(StringValue(p, "token"))) throw new InvalidOperationException("INVALID_PAYLOAD"); if (type == "confirmSampleInstall" || type == "confirmLocalizationInstall") host.Installs.Confirm(StringValue(p, "token"), SessionId); else host.Installs.Decline(StringValue(p, "token"), SessionId); result = host.InstallState; break;
                    case "checkLocalization": Empty(p); host.RequireDownloadCommand(); host.Downloads.Check(); result = host.DownloadState; break;
                    case "downloadLocalization":
                        // Only generation is mandatory; when language is missing, Start receives
                        // null.
                        host.RequireDownloadCommand(); if (!Keys(p, "language", "generation") || !p.ContainsKey("generation") || !(p["generation"] is int)) throw new InvalidOperationException("INVALID_PAYLOAD"); host.Downloads.Start(StringValue(p, "language"), (int)p["generation"]); result = host.DownloadState; break;
                    case "pauseLocalization": RequireOperationPayload(p); host.RequireDownloadCommand(); host.Downloads.Pause(StringValue(p, "operationId")); result = host.DownloadState; break;
                    case "resumeLocalization": RequireOperationPayload(p); host.RequireDownloadCommand(); host.Downloads.Resume(StringValue(p, "operationId")); result = host.DownloadState; break;
                    case "cancelLocalization": RequireOperationPayload(p); host.RequireDownloadCommand(); host.Downloads.Cancel(StringValue(p, "operationId")); result = host.DownloadState; break;
                    case "getReleaseNotes": if (!Keys(p, "slot", "language")) throw new InvalidOperationException("INVALID_PAYLOAD"); result = host.ReleaseInfo(StringValue(p, "slot"), StringValue(p, "language")); break;
                    case "getReadOnlyState": Empty(p); result = host.ReadOnlyState; break;
                    // Refresh and directory selection run after the reply, whose data is only an
                    // empty object.
                    case "refreshReadOnly": Empty(p); host.RequireReadOnlyRefresh(); after = host.RefreshReadOnly; break;
                    case "chooseGameDirectory": Empty(p); host.RequireDirectoryChange(); after = host.ChooseGameDirectory; break;
                    // No command gate applies here; generation and index must both be integers,
                    // and the reply data is an empty object.
                    case "selectGameCandidate":
                        if (!Keys(p, "generation", "index") || !p.ContainsKey("generation") || !(p["generation"] is int)
                            || !p.ContainsKey("index") || !(p["index"] is int)) throw new InvalidOperationException("INVALID_PAYLOAD");
                        host.SelectGameCandidate((int)p["generation"], (int)p["index"]);
                        break;
                    case "getDiagnostics": Empty(p); result = host.Diagnostics(); break;
                    case "fakeInstall":
                        // A missing or non-string language falls back to simplified, and no new
                        // demo install starts while a close is pending.
                        if (!Keys(p, "language")) throw new InvalidOperationException("INVALID_PAYLOAD"); if (host.ClosePending) throw new InvalidOperationException("CLOSE_PENDING"); result = new { accepted = true, operationId = service.Start(StringValue(p, "language") ?? "simplified") }; break;
                    case "confirmFakeInstall": RequireOperationPayload(p); service.Confirm(StringValue(p, "operationId")); result = service.Snapshot(); break;
                    case "pauseFakeDownload": RequireOperationPayload(p); service.Pause(StringValue(p, "operationId")); result = service.Snapshot(); break;
                    case "resumeFakeDownload": RequireOperationPayload(p); service.Resume(StringValue(p, "operationId")); result = service.Snapshot(); break;
                    // Cancel replies with a bare acceptance rather than a fresh snapshot.
                    case "cancelFakeDownload": RequireOperationPayload(p); service.Cancel(StringValue(p, "operationId")); result = new { accepted = true }; break;
                    case "minimizeWindow": Empty(p); after = host.Minimize; break;
                    case "requestClose": Empty(p); after = host.RequestClose; break;
                    case "replyClose":
                        if (!Keys(p, "token", "confirm") || !p.ContainsKey("confirm") || !(p["confirm"] is bool)) throw new InvalidOperationException("INVALID_PAYLOAD");
                        // CloseDecision is called now and returns the action to run after the
                        // reply; token is null when absent.
                        after = host.CloseDecision(StringValue(p, "token"), (bool)p["confirm"]);
                        break;
                    case "reloadUi": Empty(p); after = host.Reload; break;
                    case "uiReady":
                        if (!Keys(p, "innerWidth", "innerHeight", "devicePixelRatio", "reducedMotion")) throw new InvalidOperationException("INVALID_PAYLOAD"); host.RecordMetrics("uiReady", p); after = host.UiReady; break;
                    case "reportMetrics":
                        if (!Keys(p, "innerWidth", "innerHeight", "devicePixelRatio", "reducedMotion", "visibility", "scrollWidth", "scrollHeight", "bodyWidth", "bodyHeight")) throw new InvalidOperationException("INVALID_PAYLOAD"); host.RecordMetrics("webMetrics", p); break;
                    case "renderedState":
                        if (!Keys(p, "phase", "receivedBytes", "operationId")) throw new InvalidOperationException("INVALID_PAYLOAD");
                        // The phase is read now, but the snapshot is taken when the deferred
                        // action runs, so it reflects state after the reply was sent.
                        var phase = StringValue(p, "phase"); after = () => host.CapturePhase(phase, service.Snapshot()); break;
                    case "testResult":
                        // Outside development builds every testResult is refused as NOT_SUPPORTED,
                        // whatever its payload.
                        if (!host.Development || !Keys(p, "name", "passed", "detail")) throw new InvalidOperationException("NOT_SUPPORTED");
                        // name must be a string of at most 100 characters and passed must be a
                        // boolean; detail is unchecked.
                        if (StringValue(p,"name") == null || StringValue(p,"name").Length > 100 || !p.ContainsKey("passed") || !(p["passed"] is bool)) throw new InvalidOperationException("INVALID_PAYLOAD");
                        log.Write("testResult", p); break;
                    // Unknown types are refused without a cached reply, after their id has already
                    // been admitted.
                    default: Reject(id, "UNKNOWN_API"); return;
                }
                // The reply is cached before sending, so a duplicate that arrives next is answered
                // from the cache; the deferred action is scheduled only after the reply has been
                // handed off.
                string response = json.Serialize(new { v = 1, id, ok = true, data = result });
                RememberReply(id, response);
                host.SendJson(response);
                if (after != null) host.Schedule(after);
            } catch (InvalidOperationException ex) { Reject(id, ex.Message); } catch (Exception ex) { log.Write("bridgeException", new { error = ex.ToString() }); Reject(id, "HOST_ERROR"); }
        }
        /// <summary>
        /// Handlers that take no arguments need the payload to be absent or an empty object.
        /// </summary>
        private static void Empty(Dictionary<string, object> p) { if (p.Count != 0) throw new InvalidOperationException("INVALID_PAYLOAD"); }
        /// <summary>
        /// The payload may hold only operationId, and it must be a non-empty string.
        /// </summary>
        private static void RequireOperationPayload(Dictionary<string, object> p) { if (!Keys(p, "operationId") || string.IsNullOrEmpty(StringValue(p, "operationId"))) throw new InvalidOperationException("INVALID_PAYLOAD"); }
    }
}
