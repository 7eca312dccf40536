#!/usr/bin/env bash
# The whole test run. Every test runs on the system libasound, which the stand-in microphone (ALSA's file plugin,
# see WaveOut in AudioTests.cs) needs; then the tests in the AlsaStandIn category run again with the
# stand-in ALSA sequencer (stubs/alsa-seq, whose PCM functions all fail) first on the library path.
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/alsa-seq/build.sh
run() { xvfb-run -a -s "-screen 0 1280x800x24" dotnet test tests/RalriTor.Tests.csproj "$@"; }
run --filter "Category!=AlsaStandIn"
LD_LIBRARY_PATH=$PWD/stubs/alsa-seq/out run --no-build --filter "Category=AlsaStandIn"
