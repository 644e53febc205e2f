#!/bin/sh
# Runs a command in a network namespace of its own (only loopback, so no beacon reaches a real network)
# and, when DISPLAY is unset, under an Xvfb of two screens (1024x768 primary, 800x600). Needs root.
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
"$@" || rc=$?
[ -z "$xvfb" ] || { kill $xvfb; wait $xvfb; }
exit $rc' sh "$@"
