#!/usr/bin/env bash
# Builds the stand-in libasound.so.2 (see seq.c) into stubs/alsa-seq/out/. A run loads it with
# LD_LIBRARY_PATH=<repository>/stubs/alsa-seq/out and writes the source's events to the file named
# by ALSA_STANDIN_EVENTS.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p out
cc -shared -fPIC -O2 -Wall -o out/libasound.so.2 seq.c -lpthread
