# STAND-IN state shared by the Windows tool stand-ins in this folder (netsh, reg, schtasks.exe,
# sc.exe) and the PowerShell stand-in cmdlets (IdmStubs.psm1): one JSON file per kind in the folder
# $IDM_STUB_STATE (default $TMPDIR/idm-stub-state), so what one tool changes the others see.
import json, os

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


def options(args):
    """key=value words (netsh's form); a value may be quoted."""
    out = {}
    for a in args:
        if "=" in a:
            k, v = a.split("=", 1)
            out[k.lower()] = v.strip('"')
    return out


if __name__ == "__main__":
    # Used by IdmStubs.psm1: "load KIND" prints the JSON; "save KIND" stores the JSON read from stdin.
    import sys
    if sys.argv[1] == "load":
        print(json.dumps(load(sys.argv[2])))
    else:
        save(sys.argv[2], json.load(sys.stdin))
