#!/usr/bin/env python3
"""Test stand-in for the local game server (wizard.exe in the server folder), which runs only on
Windows. The tests copy this file to <data root>/server/wizard.exe. It reads
the .wizard.json that ServerRun.EnsureWizardConfig writes beside it, then listens on its
grpc_port, http_port and auth_port on 127.0.0.1, accepting and closing each connection, until it
is stopped. It does none of the game's work. A port it cannot bind ends it with an error."""
import json
import os
import selectors
import socket

here = os.path.dirname(os.path.abspath(__file__))
with open(os.path.join(here, ".wizard.json"), encoding="utf-8") as f:
    config = json.load(f)

listening = selectors.DefaultSelector()
for key in ("grpc_port", "http_port", "auth_port"):
    port = int(config[key])
    listening.register(socket.create_server(("127.0.0.1", port)), selectors.EVENT_READ)
    print(f"stand-in server: {key} listening on {port}", flush=True)

while True:
    for ready, _ in listening.select():
        connection, _ = ready.fileobj.accept()
        connection.close()
