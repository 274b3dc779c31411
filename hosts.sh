#!/usr/bin/env bash
# Starts the replacements of the hosts this machine lacks (see README) on 127.0.0.1, runs the
# given command with the settings pointing at them, then stops them again.
set -u
here=$(cd "$(dirname "$0")" && pwd)
run="$here/.run"
mkdir -p "$run"
export MONO_IOMAP=all
export AppData="${AppData:-$run/AppData}"
export LocalAppData="${LocalAppData:-$run/LocalAppData}"
mkdir -p "$AppData/RalveBex Drive" "$LocalAppData/RalveBex Drive"
pids=()
trap 'kill "${pids[@]}" 2>/dev/null; wait 2>/dev/null' EXIT
wait_port() {
    for _ in $(seq 150); do
        (echo > "/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
        sleep 0.2
    done
    echo "hosts.sh: nothing answers on port $1" >&2
    return 1
}

# -- translator stand-in (port 18051)
python3 "$here/stubs/translator/server.py" 18051 2>"$run/translator.log" &
pids+=($!)
wait_port 18051
export MST_TOKEN_URL=http://127.0.0.1:18051/v2/OAuth2-13
export MST_SOAP_URL=http://127.0.0.1:18051/V2/soap.svc
export MST_HTTP_BASE=http://127.0.0.1:18051/v2/Http.svc/

# -- Google Drive stand-in (port 18052)
python3 "$here/stubs/GoogleDrive/drive_server.py" 18052 "$run/gdrive" 2>"$run/gdrive.log" &
pids+=($!)
wait_port 18052
export DRIVE_BASE_URI=http://127.0.0.1:18052/

# -- S3: moto server (port 18053)
python3 -m moto.server -H 127.0.0.1 -p 18053 >"$run/moto.log" 2>&1 &
pids+=($!)
wait_port 18053
export RALVEBEX_S3_URL=http://127.0.0.1:18053

# -- WebDAV: rclone (port 18054; WEBDAV_PORT picks another where that one is taken)
webdav_port="${WEBDAV_PORT:-18054}"
export WEBDAV_URL="http://127.0.0.1:$webdav_port/" WEBDAV_USER="${WEBDAV_USER:-davuser}" WEBDAV_PASS="${WEBDAV_PASS:-davpass}"
export WEBDAV_DIR="$run/webdav"
mkdir -p "$WEBDAV_DIR"
touch "$LocalAppData/RalveBex Drive/\$\$\$.txt"   # the empty template CreateFile uploads (an installer's file)
rclone serve webdav "$WEBDAV_DIR" --addr "127.0.0.1:$webdav_port" --user "$WEBDAV_USER" --pass "$WEBDAV_PASS" \
    --dir-cache-time 0s >"$run/rclone.log" 2>&1 &
pids+=($!)
wait_port "$webdav_port" && sleep 0.3 && kill -0 $! 2>/dev/null || { echo "hosts.sh: rclone did not start (see .run/rclone.log)" >&2; exit 1; }

"$@"
