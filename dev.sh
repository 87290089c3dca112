#!/usr/bin/env bash
# Builds everything into out/ and runs the tests or the app here (Linux: Mono, Xvfb, the stand-ins
# of stubs/ first on the PATH). On Windows, build IDM.slnx with the dotnet SDK and run out\IdmApp.exe.
#   ./dev.sh build          build the solution into out/, and PowerShell 7 for the powershell.exe stand-in into .tools/
#   ./dev.sh test           build, then run the tests under Xvfb
#   ./dev.sh start [args]   build, then start out/IdmApp.exe with Mono (under Xvfb when there is no display)
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all PATH="$PWD/stubs/windows:$PATH" DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1

build() {
  [ -x .tools/pwsh ] || dotnet tool install --tool-path .tools PowerShell --version 7.6.10
  dotnet build IDM.slnx -c Release -v q
}

case "${1:-build}" in
  build) build ;;
  test) build; xvfb-run -a -s "-screen 0 1280x900x24" dotnet test tests/IdmApp.Tests -c Release -v q --logger "console;verbosity=normal" ;;
  start)
    shift; build
    # Diagnostics' connectivity probe goes to this machine here, never to the hosts it uses on Windows.
    data="${XDG_DATA_HOME:-$HOME/.local/share}/IXROVIA-IDM"
    [ -f "$data/store.json" ] || { mkdir -p "$data"; echo '{"Settings": {"ProbeHosts": ["127.0.0.1"]}}' > "$data/store.json"; }
    if [ -n "${DISPLAY:-}" ]; then exec mono out/IdmApp.exe "$@"; else exec xvfb-run -a -s "-screen 0 1280x900x24" mono out/IdmApp.exe "$@"; fi ;;
  *) echo "usage: ./dev.sh build | test | start [args]" >&2; exit 2 ;;
esac
