#!/bin/sh
# Starts the launcher here as a user would, with the stand-ins: powershell.exe and the Defender
# commands from stubs/, the vendor service on 127.0.0.1:${AIPC_VENDOR_PORT:-8787}, and a copy of the
# sample Defender state unless AIPC_DEFENDER_STATE names one. Needs DISPLAY (for example Xvfb).
cd "$(dirname "$0")/.." || exit 1
export PATH="$PWD/stubs/bin:$PATH:$HOME/.dotnet/tools"
if [ -z "$AIPC_DEFENDER_STATE" ]; then
  export AIPC_DEFENDER_STATE="${TMPDIR:-/tmp}/aipc-defender-state.json"
  cp stubs/defender-state.json "$AIPC_DEFENDER_STATE"
fi
port=${AIPC_VENDOR_PORT:-8787}
export AIPC_RESCUE_API_URL="http://127.0.0.1:$port/api/"
pwsh -NoProfile stubs/vendor-api.ps1 -Port "$port" &
vendor=$!
dotnet build AipcRescue.csproj -nologo -v q && mono bin/Debug/net48/AipcRescue.exe "$@"
code=$?
kill $vendor
exit $code
