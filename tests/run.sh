#!/usr/bin/env bash
# Builds everything and runs all tests against the services of tests/services.sh, which it starts
# on a fresh database and stops again at the end.
set -eu
cd "$(dirname "$0")/.."
dotnet build Pelsatec.slnx
bash tests/services.sh stop
rm -rf .testdata/mysql .testdata/mail .testdata/service
bash tests/services.sh
trap 'bash tests/services.sh stop' EXIT
export MONO_IOMAP=all
xvfb-run -a dotnet test Pelsatec.slnx --no-build -m:1 "$@"
