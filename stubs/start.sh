#!/usr/bin/env bash
# Starts ToSing with its stand-ins (see README): the LRCLIB stand-in on 127.0.0.1, PulseAudio with
# a null sink when no sound server runs, and Xvfb when there is no display. The stand-in stops when
# the program exits.
set -u
here=$(cd "$(dirname "$0")" && pwd)
port=${TOSING_LRCLIB_PORT:-8765}

if ! pactl info >/dev/null 2>&1; then
  pulseaudio --daemonize=yes --exit-idle-time=-1 -n --load=module-null-sink --load=module-native-protocol-unix
fi

python3 "$here/lrclib_server.py" "${TOSING_LRCLIB_DATA:-$here/lrclib-data.json}" "$port" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
export TOSING_LRCLIB_URL="http://127.0.0.1:$port/api"

run=()
[ -z "${DISPLAY:-}" ] && run=(xvfb-run -a -s "-screen 0 1280x900x24")
"${run[@]}" dotnet run --project "$here/../src" "$@"
