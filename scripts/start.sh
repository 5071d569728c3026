#!/usr/bin/env bash
# Starts the program on http://127.0.0.1:21021 with what it needs: PostgreSQL, the SMTP sink and the
# object store's stand-in on http://127.0.0.1:21022 (objects under ./objects), calling the program back.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/services.sh
dotnet build -v q stubs/Oss
secret=$(python3 -c 'import json; print(json.load(open("src/appsettings.json"))["TenantFile"]["Secret"])')
dotnet stubs/Oss/bin/Debug/net10.0/Oss.dll --urls http://127.0.0.1:21022 --Root "$PWD/objects" --Secret "$secret" \
    --CallbackUrl http://127.0.0.1:21021/api/services/app/CallBackNotify/OssNotify >oss.log 2>&1 &
store=$!
trap 'kill $store' EXIT
dotnet run --project src -- --urls http://127.0.0.1:21021
