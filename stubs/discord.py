#!/usr/bin/env python3
"""Stand-in for the Discord client: listens where the launcher's pipe discord-ipc-0 lands under
Mono (the Unix socket /tmp/CoreFxPipe_discord-ipc-0) and speaks its frames: an 8-byte header of
opcode and length as little-endian int32, then UTF-8 JSON. The handshake (opcode 0) is answered
with READY for its client_id, each command with a reply that carries the command's nonce and the
activity it got; each activity is printed."""
import json, os, signal, socket, struct, sys, threading

PATH = "/tmp/CoreFxPipe_discord-ipc-0"


def read(conn, n):
    data = b""
    while len(data) < n:
        part = conn.recv(n - len(data))
        if not part:
            return None
        data += part
    return data


def send(conn, op, body):
    payload = json.dumps(body).encode()
    conn.sendall(struct.pack("<ii", op, len(payload)) + payload)


def serve(conn):
    with conn:
        while (head := read(conn, 8)) is not None:
            op, length = struct.unpack("<ii", head)
            body = json.loads(read(conn, length) or b"{}")
            if op == 0:
                print("handshake, client_id", body.get("client_id"), flush=True)
                send(conn, 1, {"cmd": "DISPATCH", "evt": "READY",
                               "data": {"v": body.get("v"), "client_id": body.get("client_id")}})
            elif op == 1:
                activity = body.get("args", {}).get("activity")
                print(body.get("cmd"), json.dumps(activity, ensure_ascii=False), flush=True)
                send(conn, 1, {"cmd": body.get("cmd"), "nonce": body.get("nonce"), "evt": None, "data": activity})
            else:
                return


if os.path.exists(PATH):
    os.unlink(PATH)
server = socket.socket(socket.AF_UNIX)
server.bind(PATH)
server.listen()
print("discord stand-in listening on", PATH, flush=True)
signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
try:
    while True:
        threading.Thread(target=serve, args=(server.accept()[0],), daemon=True).start()
finally:
    os.unlink(PATH)
