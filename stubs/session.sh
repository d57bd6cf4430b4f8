#!/usr/bin/env bash
# Runs a command with what Galvanor VPN needs on this machine, and stops it all afterwards:
# - a system bus with polkitd, so that Debian's /usr/bin/pkexec runs the native helpers;
# - a session bus with gnome-keyring (the keyring, through libsecret) and the stand-in tray host;
# - a display (Xvfb) when none is set;
# - a stand-in certificate authority (SSL_CERT_FILE) and a hosts entry that points
#   api.galvanor.test and oauth2.googleapis.com at this machine, where the stand-in account
#   service listens on port 443;
# - the stand-in browser (stubs/bin/xdg-open) first on PATH.
# Usage: stubs/session.sh COMMAND [ARGS...]
set -euo pipefail
here=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
run="$here/run"
mkdir -p "$run"
started=()
cleanup() {
    for pid in "${started[@]}"; do kill "$pid" 2>/dev/null || true; done
    if [ -n "${keyring_pid:-}" ]; then kill "$keyring_pid" 2>/dev/null || true; fi
    # The next start finds the display and port 443 free again.
    wait 2>/dev/null || true
}
trap cleanup EXIT

grep -q " api.galvanor.test" /etc/hosts || echo "127.0.0.1 api.galvanor.test oauth2.googleapis.com" >> /etc/hosts

if [ ! -f "$run/server.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=Galvanor stand-in CA" \
        -keyout "$run/ca.key" -out "$run/ca.pem" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=api.galvanor.test" \
        -keyout "$run/server.key" -out "$run/server.csr" 2>/dev/null
    printf 'subjectAltName=DNS:api.galvanor.test,DNS:oauth2.googleapis.com\n' > "$run/san.ext"
    openssl x509 -req -in "$run/server.csr" -CA "$run/ca.pem" -CAkey "$run/ca.key" -CAcreateserial \
        -days 825 -extfile "$run/san.ext" -out "$run/server.pem" 2>/dev/null
fi
export SSL_CERT_FILE="$run/ca.pem"

if [ ! -S /run/dbus/system_bus_socket ] || ! dbus-send --system --print-reply --dest=org.freedesktop.DBus / org.freedesktop.DBus.GetId >/dev/null 2>&1; then
    mkdir -p /run/dbus
    rm -f /run/dbus/system_bus_socket /run/dbus/pid
    dbus-daemon --system --fork --print-pid=3 3>"$run/system-bus.pid"
    started+=("$(cat "$run/system-bus.pid")")
fi
if ! pgrep -x polkitd >/dev/null; then
    /usr/lib/polkit-1/polkitd --no-debug >"$run/polkitd.log" 2>&1 &
    started+=("$!")
fi

export DBUS_SESSION_BUS_ADDRESS="unix:path=$run/session-bus"
rm -f "$run/session-bus"
dbus-daemon --session --fork --address="$DBUS_SESSION_BUS_ADDRESS" --print-pid=3 3>"$run/session-bus.pid"
started+=("$(cat "$run/session-bus.pid")")
keyring_env=$(printf 'galvanor' | gnome-keyring-daemon --unlock --components=secrets)
eval "$(printf '%s\n' "$keyring_env" | sed 's/^/export /')"
keyring_pid=$(pgrep -n -f "gnome-keyring-daemon --unlock" || true)
/usr/bin/python3 "$here/trayhost.py" serve >"$run/trayhost.log" 2>&1 &
started+=("$!")

if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:97
    # Xvfb writes its display number to fd 3 once it answers; the command waits for that.
    rm -f "$run/xvfb.ready"
    Xvfb "$DISPLAY" -screen 0 1280x900x24 -nolisten tcp -displayfd 3 3>"$run/xvfb.ready" >"$run/xvfb.log" 2>&1 &
    started+=("$!")
    for _ in $(seq 1 300); do [ -s "$run/xvfb.ready" ] && break; sleep 0.1; done
fi

export GALVANOR_OUTBOX="$run/outbox.txt"
touch "$GALVANOR_OUTBOX"
/usr/bin/python3 "$here/account_service.py" --cert "$run/server.pem" --key "$run/server.key" \
    --outbox "$GALVANOR_OUTBOX" --state "$run/account-service.state" >"$run/account-service.log" 2>&1 &
started+=("$!")
for _ in $(seq 1 100); do
    if curl -s --cacert "$run/ca.pem" -o /dev/null "https://api.galvanor.test/v1/traffic-groups/version"; then break; fi
    sleep 0.1
done
export PATH="$here/bin:$PATH"
echo "Stand-in services are up. Codes the account service would email go to: $GALVANOR_OUTBOX"

set +e
"$@"
status=$?
# A copy that an update started again (--after-update) keeps the session until it ends.
while pgrep -f -- "--after-update" >/dev/null; do sleep 1; done
exit $status
