/*
 * An IOException that carries the details of a failed payload pin as read-only fields: the failure
 * kind, the Win32 error, the requested and resolved paths, the attempt count and whether a
 * directory was involved. Program logs these fields and picks its user message from them.
 */
using System;
using System.IO;

namespace Bribetro.UI2Distribution
{
    internal sealed class PayloadPinException : IOException
    {
        internal readonly PayloadPinFailure Kind;
        internal readonly int Win32Error;
        internal readonly string PinPath;
        internal readonly string ResolvedPath;
        internal readonly int Attempts;
        internal readonly bool IsDirectory;

        internal PayloadPinException(string message, PayloadPinFailure kind,
            int win32Error, string pinPath, string resolvedPath,
            int attempts, bool isDirectory, Exception inner) : base(message, inner)
        {
            Kind = kind;
            Win32Error = win32Error;
            PinPath = pinPath;
            ResolvedPath = resolvedPath;
            Attempts = attempts;
            IsDirectory = isDirectory;
        }
    }
}
