#!/usr/bin/env bash
# Builds the Windows app and starts it under Debian's Wine: on the X display in DISPLAY, or under xvfb-run without
# one. Direct3D is turned off so Avalonia draws in software, and
# winedbg so that a crash ends the run rather than waiting in the debugger. Arguments go to Solriria.exe (--selftest, --demo, --open).
set -euo pipefail
cd "$(dirname "$0")"
dotnet publish Solriria.Windows/SolririaWindows.csproj -c Release -o publish -v quiet -nologo >&2
export WINEDLLOVERRIDES="d3d11,d3d10core,d3d9,dxgi=;winedbg.exe=d"
# .NET's write-xor-execute mapping of its generated code fails under Wine ("Internal CLR error 0x80131506").
export DOTNET_EnableWriteXorExecute=0
export WINEDEBUG="${WINEDEBUG:--all}"
if [ -n "${DISPLAY:-}" ]; then
  exec wine publish/Solriria.exe "$@"
else
  exec xvfb-run -a -s "-screen 0 1920x1080x24" wine publish/Solriria.exe "$@"
fi
