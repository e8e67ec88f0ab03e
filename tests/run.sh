#!/usr/bin/env bash
# Builds src/, the stand-ins and the tests, starts the stand-ins on localhost, and runs the tests
# under Mono and Xvfb with a fresh data folder.
set -e
cd "$(dirname "$0")/.."
bash stubs/make-cert.sh
# A fresh Mono user store: cert-sync drops a new localhost certificate when an older one is there.
export XDG_CONFIG_HOME="$(mktemp -d)"
cert-sync --user stubs/cert/localhost.crt >/dev/null
for s in ControlPanel Relay; do dotnet build -c Release -v q stubs/$s/$s.csproj; done
dotnet build -v q tests/IxreVio.Tests/IxreVio.Tests.csproj
export XDG_DATA_HOME="$(mktemp -d)"
export IXREVIO_ENDPOINTS="manager.vendor.example=localhost:7443;relay-worker.example=localhost:7444;web.relay-mirror.example=localhost:7444"
dotnet stubs/ControlPanel/bin/Release/net10.0/ControlPanel.dll --urls https://localhost:7443 --cert stubs/cert/localhost.pfx --relay wss://localhost:7444 >"$XDG_DATA_HOME/panel.log" 2>&1 &
panel=$!
dotnet stubs/Relay/bin/Release/net10.0/Relay.dll --urls https://localhost:7444 --cert stubs/cert/localhost.pfx >"$XDG_DATA_HOME/relay.log" 2>&1 &
relay=$!
trap 'kill $panel $relay 2>/dev/null' EXIT INT TERM PIPE
sleep 3
# One test at a time: with a fresh store, tests that use Mono's ProtectedData at once were seen
# to fail to unprotect ("Invalid data") what another had protected.
xvfb-run -a mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/IxreVio.Tests/bin/Debug/net48/IxreVio.Tests.dll -noshadow -parallel none
