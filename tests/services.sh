#!/usr/bin/env bash
# Starts in the background what the tests and tries need: a MariaDB server on 127.0.0.1:3307
# (databases "pelsatec" and "pelsatec_service", user "pelsatec", password "pelsatec") with a data
# folder of its own in .testdata/, smtp-sink on 127.0.0.1:2525 as the mail server, saving each
# message in .testdata/mail/, and the web-service stand-in on 127.0.0.1:8089 (built beforehand
# with "dotnet build Pelsatec.slnx"; it serves .testdata/service/PelsatecSetup.exe as the update).
# "bash tests/services.sh stop" stops them again.
set -eu
cd "$(dirname "$0")/.."
data="$PWD/.testdata"
mkdir -p "$data"
if [ "${1:-start}" = stop ]; then
  for f in "$data"/*.pid; do
    [ -f "$f" ] || continue
    pid=$(cat "$f"); kill "$pid" 2>/dev/null || true
    while kill -0 "$pid" 2>/dev/null; do sleep 0.2; done
    rm -f "$f"
  done
  exit 0
fi
mkdir -p "$data/mail"
/usr/sbin/smtp-sink -u "$(id -un)" -d "$data/mail/%M." 127.0.0.1:2525 10 > "$data/smtp-sink.log" 2>&1 &
echo $! > "$data/smtp-sink.pid"
if [ ! -d "$data/mysql/mysql" ]; then
  mariadb-install-db --no-defaults --user="$(id -un)" --datadir="$data/mysql" > "$data/install.log" 2>&1
fi
mariadbd --no-defaults --user="$(id -un)" --datadir="$data/mysql" --socket="$data/mysql.sock" \
  --pid-file="$data/mariadb.pid" --bind-address=127.0.0.1 --port=3307 --lower-case-table-names=1 \
  > "$data/mariadb.log" 2>&1 &
for _ in $(seq 60); do mariadb --socket="$data/mysql.sock" -e 'select 1' >/dev/null 2>&1 && break; sleep 1; done
mariadb --socket="$data/mysql.sock" -e "CREATE DATABASE IF NOT EXISTS pelsatec;
  CREATE DATABASE IF NOT EXISTS pelsatec_service;
  CREATE USER IF NOT EXISTS 'pelsatec'@'127.0.0.1' IDENTIFIED BY 'pelsatec';
  GRANT ALL ON pelsatec.* TO 'pelsatec'@'127.0.0.1';
  GRANT ALL ON pelsatec_service.* TO 'pelsatec'@'127.0.0.1';"
mkdir -p "$data/service"
[ -f "$data/service/PelsatecSetup.exe" ] || cp 003_Pelsatec/bin/Debug/net48/Pelsatec.exe "$data/service/PelsatecSetup.exe"
MONO_IOMAP=all mono stubs/PelsatecService/bin/Debug/net48/PelsatecService.exe 8089 > "$data/service.log" 2>&1 &
echo $! > "$data/service.pid"
