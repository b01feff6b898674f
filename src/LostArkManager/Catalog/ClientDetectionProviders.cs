/*
 * Gives a three-way answer for write access to the client directory, where Indeterminate is
 * separate from Denied, and provides snapshots of running processes.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Principal;

namespace Bribetro.LostArkManager.Catalog
{
    internal enum ClientDirectoryWriteCapability
    {
        Granted = 0,
        Denied = 1,
        Indeterminate = 2
    }

    internal interface IClientProcessProvider
    {
        IEnumerable<ClientProcessSnapshot> EnumerateProcesses();
    }
}
