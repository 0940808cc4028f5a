#!/usr/bin/env bash
# Builds the solution; `bash build.sh test` also starts the PDF printer queue and runs the tests
# under Xvfb (the WinForms tests open real windows).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build DeliveryRouting.sln
if [ "${1:-}" = test ]; then
    bash scripts/pdf-printer.sh
    # The tests keep their per-user files (settings, keys, logs) in a fresh folder.
    XDG_DATA_HOME="$(mktemp -d)" XDG_CONFIG_HOME="$(mktemp -d)" \
    xvfb-run -a -s "-screen 0 1440x900x24" dotnet test tests/DeliveryRouting.Tests --no-build
fi
