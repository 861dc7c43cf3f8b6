#!/bin/bash
# Runs a command as the program runs on this machine: inside a private network namespace (loopback
# only, so the mesh's broadcasts stay on this machine), on an X display (the one in DISPLAY if it
# answers, else a new Xvfb with a tray), with the relay stand-in on 127.0.0.1:$RELAY_PORT and the
# stand-ins for bcrypt.dll, user32.dll and explorer.exe in place.
set -e
here=$(cd "$(dirname "$0")" && pwd)
if [ -z "$SANDBOX_NETNS" ]; then
    exec unshare --net env SANDBOX_NETNS=1 "$0" "$@"
fi
ip link set lo up
export LD_LIBRARY_PATH="$here${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" PATH="$here:$PATH"
export RELAY_PORT="${RELAY_PORT:-8765}"
# Mono's Windows Forms otherwise starts GTK for a GTK desktop's colours, and from then on its
# Clipboard.SetDataObject(..., copy: true) hands the CLIPBOARD to GTK, whose loop nobody runs.
export DESKTOP_SESSION=KDE
jobs=()
trap 'kill "${jobs[@]}" 2>/dev/null || true' EXIT

if ! xdpyinfo >/dev/null 2>&1; then
    exec 3<> <(:)
    Xvfb -displayfd 3 -screen 0 1280x1024x24 -nolisten tcp >/dev/null 2>&1 &
    jobs+=($!)
    read -r -t 10 number <&3
    export DISPLAY=":$number"
    echo "sandbox: X display $DISPLAY"
    if command -v trayer >/dev/null 2>&1; then
        trayer --edge bottom --align right --widthtype request --height 32 >/dev/null 2>&1 &
        jobs+=($!)
    fi
fi

dotnet "$here/relay/bin/Debug/net10.0/Relay.dll" --urls "http://127.0.0.1:$RELAY_PORT" >/dev/null &
jobs+=($!)
for i in $(seq 300); do
    (exec 4<>"/dev/tcp/127.0.0.1/$RELAY_PORT") 2>/dev/null && break
    sleep 0.1
done
echo "sandbox: relay on ws://127.0.0.1:$RELAY_PORT"
"$@"
