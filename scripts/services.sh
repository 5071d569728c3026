#!/usr/bin/env bash
# Installs (when missing) and starts what the program and its tests need: PostgreSQL, with the
# password the settings name, and the SMTP sink on 127.0.0.1:2525 (it prints each mail to smtp.log).
set -euo pipefail
cd "$(dirname "$0")/.."

missing=()
command -v pg_ctlcluster >/dev/null || missing+=(postgresql)
dpkg -s python3-aiosmtpd >/dev/null 2>&1 || missing+=(python3-aiosmtpd)
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi

read -r pg_version pg_cluster _ < <(pg_lsclusters -h | head -1)
pg_ctlcluster "$pg_version" "$pg_cluster" start 2>/dev/null || true
until su postgres -c "psql -qtAc 'select 1'" >/dev/null 2>&1; do sleep 1; done
su postgres -c "psql -qc \"ALTER USER postgres PASSWORD 'postgres'\""

if ! (exec 3<>/dev/tcp/127.0.0.1/2525) 2>/dev/null; then
    nohup /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 >smtp.log 2>&1 &
    until (exec 3<>/dev/tcp/127.0.0.1/2525) 2>/dev/null; do sleep 1; done
fi
