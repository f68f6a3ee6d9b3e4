#!/bin/bash
# Regenerates src/resource/WinRates.dat and SklanskyChubukovWinRates.dat from new hand
# simulations: the simulator stand-in writes text, the library's own loaders compile it.
#   bash stubs/handsims/regenerate.sh [trials per cell, default 4000]
set -euo pipefail
cd "$(dirname "$0")"
npm install --no-save --no-package-lock phe@0.6.0
mkdir -p out
dotnet run Compile.cs -- hands out/hands.txt
node handsims.js out/hands.txt out "${1:-4000}"
dotnet run Compile.cs -- compile out ../../src/resource
