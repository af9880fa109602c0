#!/bin/sh
# Stops the stand-in speakers started by start.sh.
run=${SPEAKER_RUN_DIR:-/tmp/ixtevia-speakers}
for f in "$run"/*.pid; do
  [ -f "$f" ] || continue
  kill "$(cat "$f")" 2>/dev/null; rm -f "$f"
done
