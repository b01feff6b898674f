/*
 * Stand-in for the remote hosts the program fetches from over its fixed https URLs:
 * download.updates.example (manager, voice and font manifests, the manager exe, font files),
 * download.voice-archive.example (voice files) and cn.content-archive.example (content notes).
 * It is not a rebuild of any real server: it serves the files it finds in a content folder, as
 * <folder>/<host>/<path>, signs nothing and answers nothing canned.
 *
 * A run reaches it without any change to those URLs, because Mono sends https requests through
 * http_proxy as an HTTP CONNECT: it listens on 127.0.0.1:<port> only, answers "CONNECT host:443"
 * with 200, ends TLS 1.2 inside the tunnel with the certificate start.sh makes (and the run trusts
 * through cert-sync), and serves GET and HEAD there: exact Content-Length, a strong ETag
 * "sha256-<HEX>" of the content, Range "bytes=N-" or "bytes=N-M" (206; 200 with the whole body when
 * If-Range is not the current ETag; 416 when N is at or past the end), application/json for .json
 * and application/octet-stream otherwise, never a Content-Encoding, never a redirect, 404 for
 * anything missing (directories too). One thread per connection; keep-alive or close as the
 * request's Connection header says. One line per request goes to stdout: method, host, path, status.
 *
 * Usage: mono StubServer.exe <content folder> <port> <pfx file (empty password)>
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Bribetro.StubServer {
internal static class Program {
    static string root;
    static string rootPrefix;
    static X509Certificate2 certificate;

    static int Main(string[] args){
        if(args.Length!=3){ Console.Error.WriteLine("usage: mono StubServer.exe <content folder> <port> <pfx file>"); return 2; }
        TcpListener listener;
        try {
            root=Path.GetFullPath(args[0]);
            rootPrefix=root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? root : root+Path.DirectorySeparatorChar;
            if(!Directory.Exists(root)) throw new DirectoryNotFoundException("content folder not found: "+root);
            int port=Int32.Parse(args[1], NumberStyles.None, CultureInfo.InvariantCulture);
            certificate=new X509Certificate2(args[2], "");
            listener=new TcpListener(IPAddress.Loopback, port);
            listener.Start();
        } catch(Exception e){
            Console.Error.WriteLine("stub server: cannot start: "+e.Message);
            return 1;
        }
        Console.WriteLine("stub server: listening on "+listener.LocalEndpoint+", serving "+root);
        while(true){
            TcpClient client=listener.AcceptTcpClient();
            Thread thread=new Thread(()=>Serve(client));
            thread.IsBackground=true;
            thread.Start();
        }
    }

    // One proxy connection: the CONNECT request, then TLS and the requests inside the tunnel.
    static void Serve(TcpClient client){
        string host="-";
        try {
            using(client){
                client.ReceiveTimeout=60000;
                NetworkStream network=client.GetStream();
                Dictionary<string,string> headers;
                string[] line=ReadHead(network, out headers);
                if(line==null) return;
                int colon=line.Length==3 ? line[1].LastIndexOf(':') : -1;
                if(line.Length!=3 || line[0]!="CONNECT"){ WriteProxyAnswer(network, "405 Method Not Allowed"); Log(line[0], "-", line.Length>1 ? line[1] : "", 405); return; }
                if(colon<=0 || line[1].Substring(colon+1)!="443" || !IsHostName(line[1].Substring(0, colon))){ WriteProxyAnswer(network, "400 Bad Request"); Log("CONNECT", "-", line[1], 400); return; }
                host=line[1].Substring(0, colon).ToLowerInvariant();
                WriteProxyAnswer(network, "200 Connection established");
                using(SslStream tls=new SslStream(network, false)){
                    tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    while(ServeRequest(tls, host)){}
                }
            }
        } catch(Exception e){
            // A client that goes away mid-answer (a paused or cancelled download) ends only its
            // own connection; Mono's TLS stream may report it wrapped in an AggregateException.
            Console.Error.WriteLine("stub server: connection for "+host+" ended: "+e.Message);
        }
    }

    static void WriteProxyAnswer(Stream stream, string status){
        byte[] bytes=Encoding.ASCII.GetBytes("HTTP/1.1 "+status+"\r\n"+(status.StartsWith("200", StringComparison.Ordinal) ? "" : "Content-Length: 0\r\nConnection: close\r\n")+"\r\n");
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush();
    }

    // One request inside the tunnel; returns whether the connection stays open for another.
    static bool ServeRequest(Stream stream, string host){
        Dictionary<string,string> headers;
        string[] line=ReadHead(stream, out headers);
        if(line==null) return false;
        if(line.Length!=3 || !line[1].StartsWith("/", StringComparison.Ordinal)){ WriteEmpty(stream, 400, "Bad Request", null, false); Log(line[0], host, line.Length>1 ? line[1] : "", 400); return false; }
        string method=line[0], target=line[1];
        string connection=Header(headers, "Connection");
        bool keepAlive=line[2]=="HTTP/1.1" ? !HasToken(connection, "close") : HasToken(connection, "keep-alive");
        if(method!="GET" && method!="HEAD"){ WriteEmpty(stream, 405, "Method Not Allowed", "Allow: GET, HEAD\r\n", false); Log(method, host, target, 405); return false; }
        bool head=method=="HEAD";

        string path=target;
        int query=path.IndexOf('?');
        if(query>=0) path=path.Substring(0, query);
        string file=Resolve(host, path);
        if(file==null){ WriteEmpty(stream, 400, "Bad Request", null, keepAlive); Log(method, host, target, 400); return keepAlive; }
        FileStream content=null;
        try {
            if(File.Exists(file)) content=new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        } catch(Exception e) when(e is IOException || e is UnauthorizedAccessException){ content=null; }
        if(content==null){ WriteEmpty(stream, 404, "Not Found", null, keepAlive); Log(method, host, target, 404); return keepAlive; }

        using(content){
            long length=content.Length;
            string etag;
            using(SHA256 sha=SHA256.Create()) etag="\"sha256-"+BitConverter.ToString(sha.ComputeHash(content)).Replace("-", "")+"\"";
            long start=0, end=length-1;
            int status=200;
            string range=Header(headers, "Range"), ifRange=Header(headers, "If-Range");
            long first, last;
            if(range!=null && (ifRange==null || ifRange==etag) && ParseRange(range, out first, out last)){
                if(first>=length) status=416;
                else { status=206; start=first; end=last<0 || last>=length ? length-1 : last; }
            }
            if(status==416){
                WriteEmpty(stream, 416, "Range Not Satisfiable", "ETag: "+etag+"\r\nContent-Range: bytes */"+length.ToString(CultureInfo.InvariantCulture)+"\r\n", keepAlive);
                Log(method, host, target, 416);
                return keepAlive;
            }
            long count=end-start+1;
            StringBuilder answer=new StringBuilder();
            answer.Append(status==206 ? "HTTP/1.1 206 Partial Content\r\n" : "HTTP/1.1 200 OK\r\n");
            answer.Append("Date: ").Append(DateTime.UtcNow.ToString("r", CultureInfo.InvariantCulture)).Append("\r\n");
            answer.Append("Content-Type: ").Append(file.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json" : "application/octet-stream").Append("\r\n");
            answer.Append("Content-Length: ").Append(count.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            if(status==206) answer.Append("Content-Range: bytes ").Append(start.ToString(CultureInfo.InvariantCulture)).Append('-').Append(end.ToString(CultureInfo.InvariantCulture)).Append('/').Append(length.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            answer.Append("ETag: ").Append(etag).Append("\r\n");
            answer.Append("Accept-Ranges: bytes\r\n");
            answer.Append("Connection: ").Append(keepAlive ? "keep-alive" : "close").Append("\r\n\r\n");
            Log(method, host, target, status);
            byte[] bytes=Encoding.ASCII.GetBytes(answer.ToString());
            stream.Write(bytes, 0, bytes.Length);
            if(!head){
                content.Position=start;
                byte[] buffer=new byte[65536];
                while(count>0){
                    int read=content.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
                    if(read<=0) throw new IOException("file shrank while being served: "+file);
                    stream.Write(buffer, 0, read);
                    count-=read;
                }
            }
            stream.Flush();
        }
        return keepAlive;
    }

    // <root>/<host>/<decoded path>, or null when the path leaves the folder or is malformed.
    static string Resolve(string host, string path){
        string decoded=Uri.UnescapeDataString(path);
        if(decoded.IndexOf('\\')>=0 || decoded.IndexOf('\0')>=0) return null;
        foreach(string segment in decoded.Split('/')) if(segment==".." || segment==".") return null;
        string full=Path.GetFullPath(Path.Combine(root, host, decoded.TrimStart('/')));
        return full.StartsWith(rootPrefix, StringComparison.Ordinal) ? full : null;
    }

    static bool IsHostName(string host){
        if(host.Length==0 || host[0]=='.' || host.Contains("..")) return false;
        foreach(char c in host) if(!(c>='a' && c<='z' || c>='A' && c<='Z' || c>='0' && c<='9' || c=='-' || c=='.')) return false;
        return true;
    }

    // "bytes=N-" or "bytes=N-M" with M >= N; last is -1 when open. Anything else is ignored (200).
    static bool ParseRange(string value, out long first, out long last){
        first=-1; last=-1;
        value=value.Trim();
        if(!value.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase)) return false;
        string[] bounds=value.Substring(6).Split('-');
        if(bounds.Length!=2 || !Int64.TryParse(bounds[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out first)) return false;
        if(bounds[1].Trim().Length==0) return true;
        return Int64.TryParse(bounds[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out last) && last>=first;
    }

    static void WriteEmpty(Stream stream, int status, string reason, string extra, bool keepAlive){
        string text="HTTP/1.1 "+status.ToString(CultureInfo.InvariantCulture)+" "+reason+"\r\nDate: "+DateTime.UtcNow.ToString("r", CultureInfo.InvariantCulture)+"\r\n"+(extra ?? "")+"Content-Length: 0\r\nConnection: "+(keepAlive ? "keep-alive" : "close")+"\r\n\r\n";
        byte[] bytes=Encoding.ASCII.GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush();
    }

    // The request line split on spaces and the headers (names case-insensitive); null at the end of the stream.
    static string[] ReadHead(Stream stream, out Dictionary<string,string> headers){
        headers=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        string requestLine=ReadLine(stream);
        if(requestLine==null) return null;
        string text;
        while((text=ReadLine(stream))!=null && text.Length>0){
            int colon=text.IndexOf(':');
            if(colon>0) headers[text.Substring(0, colon).Trim()]=text.Substring(colon+1).Trim();
        }
        return requestLine.Split(' ');
    }

    static string ReadLine(Stream stream){
        StringBuilder text=new StringBuilder();
        int b;
        while((b=stream.ReadByte())>=0){
            if(b=='\n') return text.ToString().TrimEnd('\r');
            text.Append((char)b);
        }
        return text.Length>0 ? text.ToString() : null;
    }

    static string Header(Dictionary<string,string> headers, string name){
        string value;
        return headers.TryGetValue(name, out value) ? value : null;
    }

    static bool HasToken(string value, string token){
        if(value==null) return false;
        foreach(string part in value.Split(',')) if(String.Equals(part.Trim(), token, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    static void Log(string method, string host, string target, int status){
        Console.WriteLine(method+" "+host+" "+target+" "+status.ToString(CultureInfo.InvariantCulture));
    }
}
}
