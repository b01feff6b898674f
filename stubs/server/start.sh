# Starts the stand-in for the remote hosts (StubServer.cs beside this file) for a run. Source it
# from the repository root, in bash:
#     . stubs/server/start.sh <content folder> [port]        (port: default 18443)
# The server answers https://<host>/<path> from <content folder>/<host>/<path>. This builds it if
# needed; makes (or reuses while it has more than a day left) a self-signed certificate for
# download.updates.example, download.voice-archive.example and cn.content-archive.example in
# .run/server/; trusts it for Mono with cert-sync --user under XDG_CONFIG_HOME=.run/server/config;
# starts the server in the background with its output in .run/server/server-<port>-*.log; waits
# until it listens; then exports
#     http_proxy, HTTP_PROXY   http://127.0.0.1:<port> (Mono sends https through it as CONNECT)
#     XDG_CONFIG_HOME          .run/server/config (where Mono finds the trusted certificate)
#     STUB_SERVER_CONTENT      the content folder (absolute)
#     STUB_SERVER_PID          the server's process id (stop it with: kill "$STUB_SERVER_PID")
#     STUB_SERVER_LOG          its log: one line per request, "<method> <host> <path> <status>"
# A second start on a port already in use fails with the server's message and exports nothing.

_stub_server_start() {
    local here repo run content port exe pfx log pid tries
    here=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
    repo=$(cd "$here/../.." && pwd)
    content=${1:-}
    port=${2:-18443}
    if [ -z "$content" ] || [ ! -d "$content" ]; then
        echo "usage: . stubs/server/start.sh <content folder> [port]" >&2
        return 1
    fi
    content=$(cd "$content" && pwd)
    run="$repo/.run/server"
    mkdir -p "$run/config" || return 1

    exe="$here/bin/Debug/StubServer.exe"
    if [ ! -f "$exe" ] || [ "$here/StubServer.cs" -nt "$exe" ] || [ "$here/StubServer.csproj" -nt "$exe" ]; then
        dotnet build "$here/StubServer.csproj" -nologo -v q >"$run/build.log" 2>&1 || { cat "$run/build.log" >&2; return 1; }
    fi

    # Mono reads PKCS#12 with the older SHA1/3DES protection, not OpenSSL 3's default AES.
    pfx="$run/cert.pfx"
    if [ ! -f "$pfx" ] || ! openssl x509 -checkend 86400 -noout -in "$run/cert.pem" >/dev/null 2>&1; then
        openssl req -x509 -newkey rsa:2048 -nodes -days 30 -keyout "$run/key.pem.$$" -out "$run/cert.pem.$$" \
            -subj "/CN=download.updates.example" \
            -addext "subjectAltName=DNS:download.updates.example,DNS:download.voice-archive.example,DNS:cn.content-archive.example" \
            >/dev/null 2>&1 &&
        openssl pkcs12 -export -in "$run/cert.pem.$$" -inkey "$run/key.pem.$$" -out "$run/cert.pfx.$$" -passout pass: \
            -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 &&
        mv -f "$run/key.pem.$$" "$run/key.pem" && mv -f "$run/cert.pem.$$" "$run/cert.pem" && mv -f "$run/cert.pfx.$$" "$pfx" || {
            echo "stubs/server: cannot make the certificate" >&2
            rm -f "$run/key.pem.$$" "$run/cert.pem.$$" "$run/cert.pfx.$$"
            return 1
        }
    fi
    XDG_CONFIG_HOME="$run/config" cert-sync --quiet --user "$run/cert.pem" >/dev/null || return 1

    # Started from a subshell, so it is no job of the caller's shell and outlives it until killed.
    log=$(mktemp "$run/server-$port-XXXXXX.log") || return 1
    pid=$(mono "$exe" "$content" "$port" "$pfx" >"$log" 2>&1 </dev/null & echo $!)
    tries=0
    until grep -q '^stub server: listening' "$log"; do
        if ! kill -0 "$pid" 2>/dev/null || [ "$tries" -ge 150 ]; then
            echo "stubs/server: the server did not start on 127.0.0.1:$port (log $log):" >&2
            cat "$log" >&2
            kill "$pid" 2>/dev/null
            return 1
        fi
        sleep 0.1
        tries=$((tries + 1))
    done

    export http_proxy="http://127.0.0.1:$port"
    export HTTP_PROXY="$http_proxy"
    export XDG_CONFIG_HOME="$run/config"
    export STUB_SERVER_CONTENT="$content"
    export STUB_SERVER_PID="$pid"
    export STUB_SERVER_LOG="$log"
}
_stub_server_start "$@"
_stub_server_status=$?
unset -f _stub_server_start
# The sourcing ends with the start's status, so a failed start fails the caller's ". start.sh".
eval "unset _stub_server_status; return $_stub_server_status"
