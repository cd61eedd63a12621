#!/usr/bin/env bash
# bash run.sh test [xunit console options]   builds every project and runs all tests under Mono
# bash run.sh start <path-or-url>             builds and starts the example host on that document
# Installs Mono, libgdiplus and Xvfb from Debian's packages when they are missing. Mono runs with
# MONO_IOMAP=all (the code joins paths with backslashes) and TMPDIR='\tmp', the temp folder written
# the Windows way, so temp paths do not begin with "/", which the viewer reads as a command.
set -euo pipefail
cd "$(dirname "$0")"
what="${1:-}"; shift || true

missing=()
command -v mono >/dev/null || missing+=(mono-devel)
ldconfig -p 2>/dev/null | grep libgdiplus >/dev/null || missing+=(libgdiplus)
command -v xvfb-run >/dev/null || missing+=(xvfb xauth)
if [ ${#missing[@]} -gt 0 ]; then
  sudo=""; [ "$(id -u)" = 0 ] || sudo="sudo"
  $sudo apt-get update -qq
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq "${missing[@]}" >/dev/null
fi

run_mono() {
  if [ -n "${DISPLAY:-}" ]; then env MONO_IOMAP=all TMPDIR='\tmp' mono "$@"
  else xvfb-run -a -s "-screen 0 1280x1024x24" env MONO_IOMAP=all TMPDIR='\tmp' mono "$@"; fi
}

case "$what" in
  test)
    dotnet build FenroMex.slnx -nologo -v q
    runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
    run_mono "$runner" tests/bin/Debug/net48/FenroMex.Tests.dll -noshadow -parallel none "$@"
    ;;
  start)
    dotnet build example/ExampleHost.csproj -nologo -v q
    run_mono example/bin/Debug/net48/ExampleHost.exe "$@"
    ;;
  *)
    echo "usage: bash run.sh test | bash run.sh start <path-or-url>" >&2; exit 2 ;;
esac
