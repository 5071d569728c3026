#!/usr/bin/env bash
# Builds and runs all tests on a fresh test database.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/services.sh
su postgres -c "psql -qc 'DROP DATABASE IF EXISTS saas_test'"
dotnet test test/Saas.Tests
