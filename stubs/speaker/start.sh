#!/bin/sh
# Starts the two stand-in speakers in the background (pid files in /tmp/ixtevia-speakers) and waits until both answer.
dir=$(cd "$(dirname "$0")" && pwd); run=${SPEAKER_RUN_DIR:-/tmp/ixtevia-speakers}; mkdir -p "$run"
start() {
  [ -f "$run/$1.pid" ] && kill -0 "$(cat "$run/$1.pid")" 2>/dev/null && return
  nohup python3 "$dir/speaker.py" "$1" "$2" >"$run/$1.log" 2>&1 &
  echo $! >"$run/$1.pid"
}
start 127.0.0.2 "Living Room"
start 127.0.0.3 "Kitchen"
for ip in 127.0.0.2 127.0.0.3; do
  i=0
  until python3 -c "import urllib.request,sys; urllib.request.urlopen('http://$ip/ipcontrol/v1/devices/current', timeout=1)" 2>/dev/null; do
    i=$((i+1)); [ $i -ge 50 ] && { echo "speaker $ip did not start:"; cat "$run/$ip.log"; exit 1; }; sleep 0.1
  done
done
echo "speakers up: 127.0.0.2 (Living Room), 127.0.0.3 (Kitchen)"
