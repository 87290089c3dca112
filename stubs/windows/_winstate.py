# STAND-IN state shared by the Windows tool stand-ins in this folder (netsh, reg, schtasks.exe,
# sc.exe) and the PowerShell stand-in cmdlets (IdmStubs.psm1): one JSON file per kind in the folder
# $IDM_STUB_STATE (default $TMPDIR/idm-stub-state), so what one tool changes the others see.
import contextlib, fcntl, json, os

DEFAULTS = {
    "firewall": {"profiles": {p: {"state": "ON", "inbound": "BlockInbound", "outbound": "AllowOutbound"}
                              for p in ("Domain", "Private", "Public")}, "rules": []},
    "tasks": {},
    "services": {"bfe": {"status": "Running", "startType": "Automatic"},
                 "mpssvc": {"status": "Running", "startType": "Automatic"}},
    "drivers": {},
    "policy": {},
    "qos": [],
}


def folder():
    d = os.environ.get("IDM_STUB_STATE") or os.path.join(os.environ.get("TMPDIR") or "/tmp", "idm-stub-state")
    os.makedirs(d, exist_ok=True)
    return d


def load(kind):
    try:
        with open(os.path.join(folder(), kind + ".json")) as f:
            return json.load(f)
    except (OSError, ValueError):
        return json.loads(json.dumps(DEFAULTS[kind]))


def save(kind, data):
    path = os.path.join(folder(), kind + ".json")
    with open(path + ".tmp", "w") as f:
        json.dump(data, f, indent=1)
    os.replace(path + ".tmp", path)


@contextlib.contextmanager
def lock(kind):
    with open(os.path.join(folder(), kind + ".lock"), "w") as f:
        fcntl.flock(f, fcntl.LOCK_EX)
        yield


@contextlib.contextmanager
def locked(kind):
    """Loads KIND under the lock, held until the block ends, then saves it: one change at a time."""
    with lock(kind):
        data = load(kind)
        yield data
        save(kind, data)


def options(args):
    """key=value words (netsh's form); a value may be quoted."""
    out = {}
    for a in args:
        if "=" in a:
            k, v = a.split("=", 1)
            out[k.lower()] = v.strip('"')
    return out


if __name__ == "__main__":
    # Used by IdmStubs.psm1: "load KIND" prints the JSON; "save KIND" stores the JSON read from stdin;
    # "remove-rules NAME..." drops firewall rules under the lock.
    import sys
    if sys.argv[1] == "load":
        print(json.dumps(load(sys.argv[2])))
    elif sys.argv[1] == "remove-rules":
        with locked("firewall") as fw:
            fw["rules"] = [r for r in fw["rules"] if r["name"] not in sys.argv[2:]]
    else:
        data = json.load(sys.stdin)
        with lock(sys.argv[2]):
            save(sys.argv[2], data)
