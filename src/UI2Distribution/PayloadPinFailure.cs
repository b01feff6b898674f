/*
 * Names why a payload file or directory could not be pinned. Program logs the kind as text and
 * picks the user message from it.
 */
namespace Bribetro.UI2Distribution
{
    internal enum PayloadPinFailure
    {
        HandleUnavailable,
        TransientExhausted,
        SharingConflict,
        Reparse,
        TypeMismatch,
        HardLink,
        Redirected
    }
}
