#!/usr/bin/env bash
# Runs the example host under Xvfb and plays the user with xdotool: once the plug-in window is up, types a project
# selection (the first argument, or {"projectId":42}) into the stand-in page's text box and presses Enter.
# The host prints the command's result and the selection.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build RevitHost.csproj -c Release -nologo -v q > /dev/null
export SELECTION="${1:-{\"projectId\":42\}}"
timeout 120 xvfb-run -a bash -c '
  mono bin/Release/net48/RevitHost.exe &
  host=$!
  window=$(xdotool search --sync --name "Revit Plug-In" | head -1)
  sleep 1 # until the window has put the focus in its text box
  xdotool windowfocus --sync "$window" 2>/dev/null || true
  xdotool type --delay 20 "$SELECTION"
  xdotool key Return
  wait $host'
