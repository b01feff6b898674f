/*
 * Reads resources embedded in the running assembly into memory under a size cap, and hashes byte
 * arrays with SHA-256. A caller can hash what ReadBytes returned to check an embedded asset. Byte
 * counts are also formatted here for display in decimal units.
 */
using System;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using System.Security.Cryptography;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.Catalog;
using Bribetro.LostArkManager.FontUpdate;
using Bribetro.LostArkManager.Install;
using Bribetro.LostArkManager.Startup;
using Bribetro.LostArkManager.Update;
using Bribetro.LostArkManager.VoiceInstall;
using Bribetro.LostArkManager.VoiceUpdate;

namespace Bribetro.LostArkManager
{
    internal static class EmbeddedAssets
    {
        /// <summary>
        /// Throws InvalidDataException when the resource is missing, empty or larger than
        /// maximumBytes, so callers never receive a zero-length or oversized array.
        /// </summary>
        internal static byte[] ReadBytes(string logicalName,int maximumBytes)
        {
            using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(logicalName))
            {
                if(stream==null)throw new InvalidDataException("缺少内置资源："+logicalName);
                if(stream.Length<=0 || stream.Length>maximumBytes || stream.Length>int.MaxValue)
                    throw new InvalidDataException("内置资源大小超出允许范围："+logicalName);
                byte[] bytes=new byte[checked((int)stream.Length)];
                int offset=0;
                // Stream.Read may return fewer bytes than requested, so the loop keeps filling the
                // remaining tail until the buffer is full. A read of zero before then means the
                // stream ended early.
                while(offset<bytes.Length)
                {
                    int read=stream.Read(bytes,offset,bytes.Length-offset);
                    if(read<=0)throw new EndOfStreamException("读取内置资源失败："+logicalName);
                    offset=checked(offset+read);
                }
                return bytes;
            }
        }

        internal static string Sha256(byte[] bytes)
        {
            // Returns 64 uppercase hex characters: BitConverter yields pairs such as "AB-CD", and
            // removing the dashes leaves "ABCD".
            using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","");
        }
    }
    internal static class SplashByteFormat
    {
        /// <summary>
        /// Uses powers of 1000, not 1024, with two decimals in invariant culture. For example,
        /// 1536000 becomes "1.54 MB" and 999 stays "999 B". Negative values fall through to the
        /// plain byte branch.
        /// </summary>
        internal static string FormatBytes(long bytes)
        {
            const long OneGigabyte=1000000000L;
            const long OneMegabyte=1000000L;
            const long OneKilobyte=1000L;
            if(bytes>=OneGigabyte)
                return (bytes/(double)OneGigabyte).ToString("0.00",CultureInfo.InvariantCulture)+" GB";
            if(bytes>=OneMegabyte)
                return (bytes/(double)OneMegabyte).ToString("0.00",CultureInfo.InvariantCulture)+" MB";
            if(bytes>=OneKilobyte)
                return (bytes/(double)OneKilobyte).ToString("0.00",CultureInfo.InvariantCulture)+" KB";
            return bytes.ToString(CultureInfo.InvariantCulture)+" B";
        }
    }

}
