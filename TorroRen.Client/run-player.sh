#!/bin/bash
# Starts the player (bin/TorroRen.Client.exe) as its host would: under a virtual X display (Xvfb), and
# again each time it leaves with ExitStatus.Restart (2) or is killed by a signal (status above 128, e.g. by the
# watchdog). Any other exit status ends the script with it.
# Usage: TorroRen.Client/run-player.sh [player arguments]
# Environment: PLAYER_EXE (default TorroRen.Client.exe in bin/), SCREEN_SIZE (default 1280x720),
# XVFB_ARGS (more Xvfb arguments, e.g. "-fbdir /tmp/fb" to keep the screen in a file for screenshots).
cd "$(dirname "$0")/../bin" || exit 1
exe="${PLAYER_EXE:-TorroRen.Client.exe}"
# mono itself also leaves with 2 when it cannot open the program, which must not start a loop.
[ -f "$exe" ] || { echo "No $exe in $(pwd): build the solution first" >&2; exit 1; }
while :; do
    # A compositing manager (xcompmgr), as on the player's displays, applies window opacity (LinuxBrowser fades).
    xvfb-run -a -s "-screen 0 ${SCREEN_SIZE:-1280x720}x24 ${XVFB_ARGS}" sh -c 'xcompmgr & exec mono "$0" "$@"' "$exe" "$@"
    status=$?
    [ "$status" -eq 2 ] || [ "$status" -gt 128 ] || exit "$status"
    echo "Player left with status $status; starting it again" >&2
done
