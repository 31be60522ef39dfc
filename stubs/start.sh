#!/usr/bin/env bash
# Starts vsc as a user would on the current display, with the stand-ins it needs: installs
# (stubs/install.sh), starts the signing server's stand-in unless it answers already, puts the
# browser engine's stand-in beside vsc.exe and runs vsc.exe under Mono.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
bin=$root/src/bin/Debug/net48
bash "$root/stubs/install.sh" "$bin"
cp "$root/stubs/mono-webkit/bin/Debug/net48/mono-webkit.dll" "$bin/"
url=$(sed -n 's/^Url=//p' "$HOME/.p11eidas/p11eidas.cnf")
if ! curl -s -o /dev/null "$url/logout"; then
  python3 "$root/stubs/eidas-server.py" "$HOME/.p11eidas/p11eidas.cnf" "$HOME/.vsc/card" 2>>"$HOME/.vsc/eidas-server.log" &
  for _ in $(seq 50); do curl -s -o /dev/null "$url/logout" && break; sleep 0.1; done
fi
cd "$bin"
MONO_BROWSER_ENGINE=webkit MONO_IOMAP=all exec mono vsc.exe
