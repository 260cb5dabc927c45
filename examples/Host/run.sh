#!/bin/bash
# Starts the example host: reads calls from standard input, one a line (see README.md).
# Builds if needed, sets what the installed host's machine has, starts the speech stand-in.
set -euo pipefail
root="$(cd "$(dirname "$0")/../.." && pwd)"
bin="$root/examples/Host/bin/Debug/net48"
build=$(dotnet build -nologo -v q "$root/examples/Host/Host.csproj" 2>&1) || { echo "$build" >&2; exit 1; }

export AppData="${AppData:-$HOME/.local/share}"
export LocalAppData="${LocalAppData:-$HOME/.cache}"
export GDOCS_STORE="${GDOCS_STORE:-$AppData/gdocs-store}"
export MONO_IOMAP=all
export PATH="$root/stubs:$PATH"

# the speech stand-in, reached through http_proxy as Google's translate_tts was
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 "$root/stubs/Tts/tts_server.py" "$port" >>"$bin/tts.log" 2>&1 &
tts=$!
trap 'kill $tts 2>/dev/null || true' EXIT
for i in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done
export http_proxy="http://127.0.0.1:$port" no_proxy="localhost,127.0.0.1"

if [ -n "${DISPLAY:-}" ]; then
    mono "$bin/Host.exe"
else
    xvfb-run -a mono "$bin/Host.exe"
fi
