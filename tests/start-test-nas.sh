#!/usr/bin/env bash
# Starts the test NAS: Samba with a private config, one share on 127.0.0.1:445 for one user.
# Installs Samba from Debian's packages when it is missing. Needs root. Running it again is
# harmless: a running smbd is left as it is.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
# shellcheck source=test-nas.env
source "$here/test-nas.env"
root=${TEST_NAS_DIR:-/tmp/evlavio-test-nas}
conf=$root/smb.conf

if ! command -v smbd >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq samba >/dev/null
fi

mkdir -p "$root"/{share,private,lock,state,cache,run}
id "$NAS_USER" >/dev/null 2>&1 || useradd --system --no-create-home --shell /usr/sbin/nologin "$NAS_USER"
chown "$NAS_USER" "$root/share"

cat > "$conf" <<CONF
[global]
    workgroup = WORKGROUP
    server role = standalone server
    interfaces = $NAS_HOST
    bind interfaces only = yes
    smb ports = 445
    disable netbios = yes
    map to guest = never
    passdb backend = tdbsam:$root/private/passdb.tdb
    private dir = $root/private
    lock directory = $root/lock
    state directory = $root/state
    cache directory = $root/cache
    pid directory = $root/run
    log file = $root/smbd.log
    load printers = no
    printing = bsd
    printcap name = /dev/null
    disable spoolss = yes

[$NAS_SHARE]
    path = $root/share
    read only = no
    valid users = $NAS_USER
CONF

printf '%s\n%s\n' "$NAS_PASSWORD" "$NAS_PASSWORD" | smbpasswd -c "$conf" -s -a "$NAS_USER" >/dev/null

if [ -f "$root/run/smbd.pid" ] && kill -0 "$(cat "$root/run/smbd.pid")" 2>/dev/null; then
    echo "test NAS already running on $NAS_HOST:445 (share $NAS_SHARE)"
    exit 0
fi
smbd -D -s "$conf"
for _ in $(seq 1 50); do
    if (exec 3<>"/dev/tcp/$NAS_HOST/445") 2>/dev/null; then
        echo "test NAS running on $NAS_HOST:445 (share $NAS_SHARE)"
        exit 0
    fi
    sleep 0.2
done
echo "smbd did not start; see $root/smbd.log" >&2
exit 1
