#!/bin/bash
# Runs the program against the stand-ins: a socat pty pair for the serial line, ptyioctl.so
# preloaded for its modem-control lines, and FlowMeterStub.exe with meter.txt for the meter.
#   bash stubs/run.sh [REPORT]   writes REPORT (default report.csv) and log.log here
#   bash stubs/run.sh test       runs the tests with the same preload
set -e
cd "$(dirname "$0")/.."
dotnet build stubs -nologo -v q
export LD_PRELOAD=$PWD/stubs/bin/Debug/net48/ptyioctl.so
if [ "$1" = test ]; then exec dotnet test tests; fi
dotnet build src -nologo -v q
pair=$(mktemp -d)
socat pty,raw,echo=0,link=$pair/program pty,raw,echo=0,link=$pair/meter & socat=$!
sleep 1
mono stubs/bin/Debug/net48/FlowMeterStub.exe $pair/meter stubs/meter.txt & meter=$!
sleep 2
mono src/bin/Debug/net48/FlowMeterReportGenerator.exe $pair/program "${1:-report.csv}" || status=$?
kill $meter $socat
rm -r $pair
exit ${status:-0}
