#!/usr/bin/env python3
"""Test stand-in for MuMu Player's Android instance, reached through adb.

Copied as adb.exe it answers the adb commands CageSetup's Adb class sends (connect, devices,
install -r, uninstall, and shell getprop/setprop, pm list packages, pm uninstall, su, monkey).
Copied as MuMuManager.exe it answers "control -v 0 launch|shutdown", which boots or stops the
instance. Both keep the device in one state file: state.json in $CAGE_DEVICE_DIR, else in a
"device" folder next to the script. The instance has no root, as MuMu ships, so su is absent.
A test APK is a zip holding an AndroidManifest.xml with package="..." and a META-INF/*.RSA
whose bytes stand for the signing key.
"""
import hashlib
import json
import os
import re
import shlex
import sys
import zipfile

SERIAL = "127.0.0.1:7555"
HOME = os.environ.get("CAGE_DEVICE_DIR") or os.path.join(os.path.dirname(os.path.abspath(__file__)), "device")
STATE = os.path.join(HOME, "state.json")
# A fresh instance: stopped, not connected, the NetEase/MuMu apps preinstalled.
FRESH = {"booted": False, "connected": False, "props": {}, "foreground": None,
         "packages": {"com.mumu.launcher": "system", "com.mumu.store": "system", "com.netease.mumu.cloner": "system"}}


def load():
    if os.path.exists(STATE):
        with open(STATE) as f:
            return json.load(f)
    return json.loads(json.dumps(FRESH))


def save(state):
    os.makedirs(HOME, exist_ok=True)
    with open(STATE + ".tmp", "w") as f:
        json.dump(state, f, indent=1)
    os.replace(STATE + ".tmp", STATE)


def fail(message, code=1):
    print(message, file=sys.stderr)
    sys.exit(code)


def uninstall(state, package):
    if state["packages"].pop(package, None) is None:
        fail("Failure [DELETE_FAILED_INTERNAL_ERROR]")
    print("Success")


def manager(state, args):
    if args[:3] != ["control", "-v", "0"] or len(args) != 4 or args[3] not in ("launch", "shutdown"):
        fail("unknown command: " + " ".join(args))
    state["booted"] = args[3] == "launch"
    state["connected"] = state["connected"] and state["booted"]
    print('{"errcode": 0}')


def read_apk(path):
    """(package, signer) of a test APK, or None when it is not one."""
    try:
        with zipfile.ZipFile(path) as apk:
            package = re.search(r'package="([^"]+)"', apk.read("AndroidManifest.xml").decode("latin-1")).group(1)
            cert = next(n for n in apk.namelist() if re.match(r"META-INF/.*\.(RSA|DSA|EC)$", n))
            return package, hashlib.sha256(apk.read(cert)).hexdigest()[:16]
    except Exception:
        return None


def install(state, args):
    replace = "-r" in args
    apk = read_apk(args[-1])
    if apk is None:
        fail("adb: failed to install " + args[-1] + ": Failure [INSTALL_PARSE_FAILED_NOT_APK]")
    package, signer = apk
    installed = state["packages"].get(package)
    if installed is not None and not replace:
        fail("adb: failed to install " + args[-1] + ": Failure [INSTALL_FAILED_ALREADY_EXISTS]")
    if installed is not None and installed != signer:
        fail("adb: failed to install " + args[-1] + ": Failure [INSTALL_FAILED_UPDATE_INCOMPATIBLE: "
             "Existing package " + package + " signatures do not match newer version; ignoring!]")
    state["packages"][package] = signer
    print("Performing Streamed Install\nSuccess")


def shell(state, words):
    if words[:1] == ["getprop"]:
        print("1" if words[1] == "sys.boot_completed" else state["props"].get(words[1], ""))
    elif words[:1] == ["setprop"]:
        state["props"][words[1]] = words[2]
    elif words[:3] == ["pm", "list", "packages"]:
        # Nothing on this device disables a package, so -e lists the same as the plain form.
        filters = [w for w in words[3:] if not w.startswith("-")]
        for name in sorted(state["packages"]):
            if all(f in name for f in filters):
                print("package:" + name)
    elif words[:2] == ["pm", "uninstall"]:
        uninstall(state, words[-1])
    elif words[:1] == ["su"]:
        fail("/system/bin/sh: su: not found", 127)
    elif words[:1] == ["monkey"]:
        package = words[words.index("-p") + 1]
        if package not in state["packages"]:
            fail("** No activities found to run, monkey aborted.", 251)
        state["foreground"] = package
        print("Events injected: 1")
    else:
        fail("/system/bin/sh: " + words[0] + ": inaccessible or not found", 127)


def adb(state, args):
    if args[:1] == ["connect"]:
        if not state["booted"]:
            fail("cannot connect to " + SERIAL + ": No connection could be made because the target machine actively refused it. (10061)")
        print(("already connected to " if state["connected"] else "connected to ") + SERIAL)
        state["connected"] = True
        return
    if args[:1] == ["devices"]:
        print("List of devices attached")
        if state["booted"] and state["connected"]:
            print(SERIAL + "\tdevice")
        return
    if args[:2] != ["-s", SERIAL]:
        fail("adb: unknown command " + " ".join(args))
    if not (state["booted"] and state["connected"]):
        fail("adb: device '" + SERIAL + "' not found")
    command, rest = args[2], args[3:]
    if command == "install":
        install(state, rest)
    elif command == "uninstall":
        uninstall(state, rest[-1])
    elif command == "shell":
        # adb joins the words with spaces and the device's shell splits them again.
        shell(state, shlex.split(" ".join(rest)))
    else:
        fail("adb: unknown command " + command)


def main():
    state = load()
    try:
        if os.path.basename(sys.argv[0]).lower().startswith("mumumanager"):
            manager(state, sys.argv[1:])
        else:
            adb(state, sys.argv[1:])
    finally:
        save(state)


main()
