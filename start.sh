#!/usr/bin/env bash
# Builds everything, starts the loyalty server stand-in on 127.0.0.1:5080, then the example host
# (the in-memory terminal with the WelteRix plug-in), which reads cashier actions from standard input.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build WelteRix.sln -v q -nologo >&2
dotnet stubs/LoyaltyServer/bin/Debug/net10.0/LoyaltyServer.dll --urls http://127.0.0.1:5080 > loyalty-server.log 2>&1 &
server=$!
trap 'kill $server' EXIT
until (echo > /dev/tcp/127.0.0.1/5080) 2>/dev/null; do sleep 0.2; done
dotnet stubs/FrontHost/bin/Debug/net10.0/FrontHost.dll
