#!/bin/sh
# Builds everything and runs all tests: in a network namespace of their own (only loopback, so no beacon
# reaches a real network), under an Xvfb of two screens (1024x768 primary, 800x600) when DISPLAY is unset.
set -e
cd "$(dirname "$0")"
dotnet build Komado.sln
exec unshare -n sh -c '
ip link set lo up
if [ -z "$DISPLAY" ]; then
  rm -f /tmp/.X11-unix/X99
  Xvfb :99 -screen 0 1024x768x24 -screen 1 800x600x24 +xinerama -nolisten tcp >/dev/null 2>&1 &
  xvfb=$!
  export DISPLAY=:99
  while [ ! -e /tmp/.X11-unix/X99 ]; do sleep 0.2; done
fi
rc=0
dotnet test Komado.sln --no-build "$@" || rc=$?
[ -z "$xvfb" ] || kill $xvfb
exit $rc' sh "$@"
