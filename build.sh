#!/bin/bash
# ./build.sh       builds every project (programs, libraries, example add-in, tests) into out/
# ./build.sh test  builds, then runs all tests under Xvfb and Mono
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -nologo -v quiet
if [ "${1:-}" = "test" ]; then
  runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
  export MONO_IOMAP=all
  xvfb-run -a -s "-screen 0 1024x768x24" mono "$runner" out/tests/Tests.dll -noshadow -parallel none
fi
