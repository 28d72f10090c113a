#!/usr/bin/env python3
"""Stand-in for the browser's side of native messaging: starts the host with the extension's
origin, sends each JSON line of stdin as a native message (4-byte native-order length, then
UTF-8 JSON) and prints each reply as a JSON line. When stdin ends it waits until every request
with a GUID id has had its final reply, then closes the host's input and exits with its code.
Usage: python3 stubs/browser.py HOST_BINARY"""
import json, re, struct, subprocess, sys, threading

FINAL = {"extractResult", "extractError", "downloadFinished", "downloadError", "downloadsOpened"}
GUID = re.compile(r"^\{?[0-9a-fA-F]{8}-?([0-9a-fA-F]{4}-?){3}[0-9a-fA-F]{12}\}?$")
host = subprocess.Popen([sys.argv[1], "chrome-extension://EXTENSION_ID_PLACEHOLDER/"],
                        stdin=subprocess.PIPE, stdout=subprocess.PIPE)
pending, done = set(), threading.Condition()

def replies():
    while (header := host.stdout.read(4)) and len(header) == 4:
        message = json.loads(host.stdout.read(struct.unpack("=I", header)[0]))
        print(json.dumps(message), flush=True)
        with done:
            if message.get("type") in FINAL:
                pending.discard(message.get("id"))
            done.notify_all()
    with done:
        pending.clear()
        done.notify_all()

threading.Thread(target=replies, daemon=True).start()
for line in sys.stdin:
    if not line.strip():
        continue
    body = line.strip().encode()
    message = json.loads(body)
    if GUID.match(str(message.get("id", ""))) and message.get("type") in ("download", "extract", "downloadLink", "openDownloads"):
        with done:
            pending.add(message["id"])
    host.stdin.write(struct.pack("=I", len(body)) + body)
    host.stdin.flush()
with done:
    done.wait_for(lambda: not pending)
host.stdin.close()
sys.exit(host.wait())
