#!/usr/bin/env bash
# Builds and runs all tests on a fresh test database, with the object store's stand-in.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/services.sh
su postgres -c "psql -qc 'DROP DATABASE IF EXISTS saas_test'"
# The object store's stand-in, calling back the program as the tests start it (SaasFixture.Url).
dotnet build -v q stubs/Oss
secret=$(python3 -c 'import json; print(json.load(open("src/appsettings.json"))["TenantFile"]["Secret"])')
objects=$(mktemp -d)
dotnet stubs/Oss/bin/Debug/net10.0/Oss.dll --urls http://127.0.0.1:21032 --Root "$objects" --Secret "$secret" \
    --CallbackUrl http://127.0.0.1:21031/api/services/app/CallBackNotify/OssNotify >"$objects.log" 2>&1 &
store=$!
trap 'kill $store' EXIT
dotnet test test/Saas.Tests
