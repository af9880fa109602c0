#!/usr/bin/env bash
# Installs what is missing (as root), builds the program and its tests, then runs the tests under
# Xvfb inside a private network namespace that has only loopback, against the two stand-in
# speakers of stubs/speaker, so that nothing a test does can reach another machine.
set -euo pipefail
cd "$(dirname "$0")"
need=()
command -v mono >/dev/null || need+=(mono-complete)
command -v xvfb-run >/dev/null || need+=(xvfb xauth)
command -v ip >/dev/null || need+=(iproute2)
command -v gcc >/dev/null || need+=(gcc)
fc-list 2>/dev/null | grep -q Symbola || need+=(fonts-symbola)  # the symbols on the window's buttons
if ((${#need[@]})); then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
dotnet build tests/ixteVia.Tests -c Release -nologo -v q
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
export IXTEVIA_MDNS_HOSTS=127.0.0.2,127.0.0.3
export SPEAKER_RUN_DIR="$(mktemp -d)" TEST_HOME="$(mktemp -d)"
unshare -n bash -c '
  ip link set lo up
  trap stubs/speaker/stop.sh EXIT
  stubs/speaker/start.sh
  HOME="$TEST_HOME" xvfb-run -a mono "$0" tests/ixteVia.Tests/bin/Release/net48/ixteVia.Tests.dll -noshadow "$@"
' "$runner" "$@"
