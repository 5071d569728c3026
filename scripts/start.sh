#!/usr/bin/env bash
# Starts the program on http://127.0.0.1:21021 with what it needs.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/services.sh
dotnet run --project src -- --urls http://127.0.0.1:21021
