#!/usr/bin/env python3
"""Page driver for the WebView2 stand-in (stubs/WebView2), which has no browser engine: this
script plays the host's page over the stand-in's loopback line channel, so bridge jobs can be run
from a shell. Python 3, standard library only.

Usage:
  WEBVIEW2_STANDIN_PORT=47100 python3 drive.py [options] [COMMAND ...]
  printf '%s\n' getVersion 'checkProgramUpdate {}' | WEBVIEW2_STANDIN_PORT=47100 python3 drive.py

  The host must run with the same WEBVIEW2_STANDIN_PORT. The driver connects to 127.0.0.1 at that
  port (retrying until the host listens), sends {"v":1,"type":"uiHello","uiBuild":"b2-m0-integration"},
  waits for uiWelcome, sends uiReady (id b2-1, payload innerWidth 1040, innerHeight 746,
  devicePixelRatio 1, reducedMotion false), waits for its reply, then runs the commands in order:
  those on the command line, or else one per line from stdin (blank lines and # comments skipped).
  Every message from the host is printed to stdout as one line, exactly as received; the driver's
  own notes go to stderr, starting with '#'. The channel stands for one page: run one driver at a
  time (every client receives every host message).

Commands:
  TYPE [JSON-PAYLOAD]      send request TYPE with the next id (b2-2, b2-3, ...) and the session id,
                           and wait for its reply. In the payload a string "$name" is replaced by
                           the last value of key "name" in any host message, e.g.
                           'confirmProgramUpdate {"token":"$confirmationToken"}'.
                           After reloadUi the page reconnects and handshakes again (ids restart).
  replyClose true|false    answer the last closeRequested with its token (waits for one if none
                           has arrived since the last answer); closeRequested is never answered
                           unless told.
  wait SECONDS             keep printing host messages for SECONDS.
  waitFor TYPE [KEY=VALUE] wait (up to --timeout) for a host message of TYPE, optionally whose
                           data.KEY (as text; true/false for booleans) equals VALUE; messages since
                           the last request was sent count, e.g. 'waitFor programUpdateState phase=Available'.

Options:
  --port N       port (default $WEBVIEW2_STANDIN_PORT)
  --timeout S    longest wait for the connection, a reply or waitFor (default 30)
  --linger S     after the last command keep printing for S seconds (default 1); the driver also
                 ends when the host closes the channel (e.g. after 'replyClose true').
  --state FILE   keep the page's session (id, next request id, close token, "$name" values) in FILE, so a later
                 run with the same FILE goes on as the same page without a second handshake (the
                 host accepts one uiHello per navigation). Delete FILE when the host restarts.

Exit status: 0 when all commands ran; 1 on a timeout or a lost connection; 2 on bad usage.
"""
import json
import os
import queue
import socket
import sys
import threading
import time

BUILD = "b2-m0-integration"
READY_PAYLOAD = {"innerWidth": 1040, "innerHeight": 746, "devicePixelRatio": 1, "reducedMotion": False}


class Lost(Exception):
    pass


def note(text):
    sys.stderr.write("# " + text + "\n")
    sys.stderr.flush()


class Page:
    def __init__(self, port, timeout):
        self.port = port
        self.timeout = timeout
        self.values = {}          # last value of every key seen in host messages
        self.close_token = None
        self.history = []         # messages since the last request was sent
        self.sock = None
        self.closing = False      # set once a replyClose true was accepted

    # -- connection -------------------------------------------------------------------------
    def connect(self, resume=None):
        deadline = time.monotonic() + self.timeout
        while True:
            try:
                self.sock = socket.create_connection(("127.0.0.1", self.port), timeout=5)
                break
            except OSError:
                if time.monotonic() > deadline:
                    raise Lost("no host listening on 127.0.0.1:%d" % self.port)
                time.sleep(0.2)
        self.sock.settimeout(None)
        self.inbox = queue.Queue()
        threading.Thread(target=self._read, args=(self.sock, self.inbox), daemon=True).start()
        note("connected to 127.0.0.1:%d" % self.port)
        if resume:
            # The same page as an earlier run: its session goes on, no second handshake.
            self.session, self.next_id = resume["sessionId"], resume["nextId"]
            self.close_token = resume.get("closeToken")
            self.values.update(resume.get("values", {}))
            note("resuming session %s at b2-%d" % (self.session, self.next_id))
            return
        self.next_id = 1
        self.send({"v": 1, "type": "uiHello", "uiBuild": BUILD})
        welcome = self.wait_for(lambda m: m.get("type") == "uiWelcome", "uiWelcome")
        self.session = welcome.get("sessionId")
        self.request("uiReady", READY_PAYLOAD)

    def save(self, path):
        """Keeps the session for a later run (--state); removed once the host has closed."""
        if not path:
            return
        if self.closing:
            if os.path.exists(path):
                os.remove(path)
            return
        with open(path, "w") as state:
            json.dump({"sessionId": self.session, "nextId": self.next_id, "closeToken": self.close_token,
                       "values": self.values}, state)

    def _read(self, sock, inbox):
        reader = sock.makefile("r", encoding="utf-8", newline="\n")
        try:
            for line in reader:
                line = line.rstrip("\r\n")
                if not line:
                    continue
                sys.stdout.write(line + "\n")
                sys.stdout.flush()
                try:
                    message = json.loads(line)
                except ValueError:
                    continue
                if isinstance(message, dict):
                    self._remember(message)
                    if message.get("type") == "closeRequested" and isinstance(message.get("data"), dict):
                        self.close_token = message["data"].get("token")
                    inbox.put(message)
        except OSError:
            pass
        inbox.put(None)

    def _remember(self, value):
        if isinstance(value, dict):
            for key, item in value.items():
                if isinstance(item, (str, int, float, bool)):
                    self.values[key] = item
                self._remember(item)
        elif isinstance(value, list):
            for item in value:
                self._remember(item)

    def send(self, message):
        line = json.dumps(message, ensure_ascii=False, separators=(",", ":"))
        note("sent " + line)
        try:
            self.sock.sendall((line + "\n").encode("utf-8"))
        except OSError:
            raise Lost("connection lost while sending")

    def next_message(self, deadline):
        """The next host message, None at the deadline; Lost when the host closed the channel."""
        remaining = deadline - time.monotonic()
        if remaining <= 0:
            return None
        try:
            message = self.inbox.get(timeout=remaining)
        except queue.Empty:
            return None
        if message is None:
            self.inbox.put(None)
            raise Lost("the host closed the channel")
        self.history.append(message)
        return message

    def wait_for(self, test, what):
        for message in self.history:
            if test(message):
                return message
        deadline = time.monotonic() + self.timeout
        while True:
            message = self.next_message(deadline)
            if message is None:
                raise Lost("timed out waiting for " + what)
            if test(message):
                return message

    # -- requests ---------------------------------------------------------------------------
    def request(self, kind, payload):
        request_id = "b2-%d" % self.next_id
        self.next_id += 1
        message = {"v": 1, "id": request_id, "type": kind, "sessionId": self.session}
        if payload is not None:
            message["payload"] = payload
        self.history = []
        self.send(message)
        return self.wait_for(lambda m: m.get("id") == request_id and "ok" in m, "the reply to " + request_id)

    def substitute(self, value):
        if isinstance(value, str) and value.startswith("$") and len(value) > 1:
            name = value[1:]
            if name not in self.values:
                raise ValueError("no host message has carried %r yet" % name)
            return self.values[name]
        if isinstance(value, dict):
            return {key: self.substitute(item) for key, item in value.items()}
        if isinstance(value, list):
            return [self.substitute(item) for item in value]
        return value

    def run(self, command):
        parts = command.strip().split(None, 1)
        kind, rest = parts[0], (parts[1].strip() if len(parts) > 1 else "")
        if kind == "wait":
            deadline = time.monotonic() + float(rest or "1")
            while self.next_message(deadline) is not None:
                pass
        elif kind == "waitFor":
            fields = rest.split(None, 1)
            if not fields:
                raise ValueError("waitFor needs a message type")
            wanted = fields[0]
            key, _, expected = (fields[1] if len(fields) > 1 else "").partition("=")

            def test(message):
                if message.get("type") != wanted:
                    return False
                if not key:
                    return True
                data = message.get("data")
                actual = data.get(key) if isinstance(data, dict) else None
                text = json.dumps(actual) if isinstance(actual, bool) or actual is None else str(actual)
                return text == expected

            self.wait_for(test, rest)
        elif kind == "replyClose":
            if rest not in ("true", "false"):
                raise ValueError("replyClose takes true or false")
            if self.close_token is None:
                self.wait_for(lambda m: self.close_token is not None, "closeRequested")
            token, self.close_token = self.close_token, None
            reply = self.request("replyClose", {"token": token, "confirm": rest == "true"})
            self.closing = rest == "true" and reply.get("ok") is True
        else:
            payload = self.substitute(json.loads(rest)) if rest else None
            self.request(kind, payload)
            if kind == "reloadUi":
                # The reload replaces the document: the host drops this page, and the new page
                # connects and handshakes again.
                try:
                    while True:
                        self.next_message(time.monotonic() + self.timeout)
                except Lost:
                    pass
                self.sock.close()
                self.history = []
                self.connect()


def main(argv):
    port = os.environ.get("WEBVIEW2_STANDIN_PORT")
    timeout, linger, commands, state = 30.0, 1.0, [], None
    args = list(argv)
    try:
        while args:
            arg = args.pop(0)
            if arg == "--port":
                port = args.pop(0)
            elif arg == "--timeout":
                timeout = float(args.pop(0))
            elif arg == "--linger":
                linger = float(args.pop(0))
            elif arg == "--state":
                state = args.pop(0)
            elif arg in ("-h", "--help"):
                print(__doc__)
                return 0
            else:
                commands.append(arg)
        port = int(port)
    except (IndexError, TypeError, ValueError):
        sys.stderr.write(__doc__)
        return 2
    if not commands:
        commands = (line for line in sys.stdin)
    page = Page(port, timeout)
    lingering = False
    resume = None
    if state and os.path.exists(state):
        with open(state) as saved:
            resume = json.load(saved)
    try:
        page.connect(resume)
        page.save(state)
        for command in commands:
            command = command.strip()
            if command and not command.startswith("#"):
                page.run(command)
                page.save(state)
        lingering = True
        deadline = time.monotonic() + linger
        while page.next_message(deadline) is not None:
            pass
        page.save(state)
    except Lost as lost:
        # The host closing the channel after an approved close, or after the last command, is
        # the normal end.
        if page.closing or (lingering and "closed the channel" in str(lost)):
            note("the host closed the channel")
            page.save(state)
            return 0
        note(str(lost))
        return 1
    except ValueError as bad:
        note("bad command: " + str(bad))
        return 2
    return 0

if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
