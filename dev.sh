#!/usr/bin/env bash
# Runs the installer on this Linux machine: Windows Forms under Mono on an X display.
#   ./dev.sh test    builds and runs the tests
#   ./dev.sh start   builds src and opens the installer window
set -euo pipefail
cd "$(dirname "$0")"

# What the build, the tests and the window need, installed where it is missing.
need=()
for p in mono-devel libmono-system-windows-forms4.0-cil libmono-system-io-compression4.0-cil xvfb xauth fonts-dejavu-core; do
    dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y "${need[@]}"
fi
# PowerShell, which runs the package's install.ps1 (stubs/powershell.exe hands on to it).
[ -x .tools/pwsh ] || dotnet tool install PowerShell --version 7.6.10 --tool-path .tools

export MONO_IOMAP=all
export PATH="$PWD/stubs:$PWD/.tools:$PATH"

on_display() {
    if [ -n "${DISPLAY:-}" ]; then "$@"; else xvfb-run -a "$@"; fi
}

case "${1:-}" in
    test) on_display dotnet test tests ;;
    start) dotnet build src && on_display mono src/bin/Debug/net48/ManHinhCaiDat.exe ;;
    *) echo "usage: ./dev.sh test|start" >&2; exit 2 ;;
esac
