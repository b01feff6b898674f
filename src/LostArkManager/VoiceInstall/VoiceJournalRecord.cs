/*
 * Holds one journal entry for a file operation: its path and step, and the hashes expected before
 * and after.
 */
namespace Bribetro.LostArkManager.VoiceInstall {
  internal sealed class VoiceJournalRecord {
    internal const int SchemaVersion = 1;
    internal VoiceJournalOperation Operation;
    internal string RelativePath;
    internal VoiceJournalStep Step;
    internal string ExpectedBeforeSha256;
    internal string ExpectedAfterSha256;
    internal string StartedAtUtc;
  }
}
