/*
 * The reply of one manifest GET (status, Content-Type and the bounded body) and the view a
 * manifest transport gives of its lines: a callback raised before it moves from one line to the
 * next and a short text of how each line fared in the last fetch.
 */
using System;

namespace Bribetro.LostArkManager.Update
{
    internal sealed class ManifestReply
    {
        internal ManifestReply(int statusCode, string contentType, byte[] body)
        {
            StatusCode = statusCode;
            ContentType = contentType;
            Body = body;
        }

        internal int StatusCode { get; private set; }
        internal string ContentType { get; private set; }
        /// <summary>Empty unless StatusCode is 200.</summary>
        internal byte[] Body { get; private set; }
    }

    internal interface IManifestLineReport
    {
        Action LineSwitching { get; set; }
        /// <summary>For example "stable:ok", or "stable:&lt;failure&gt;;mirror:ok".</summary>
        string LastLineResults { get; }
    }
}
