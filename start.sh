#!/usr/bin/env bash
# Starts what the program and its tests need, where it is not running yet: MariaDB (the forms
# database) and the stand-ins in stubs/ (the clinical SQL Server and the forms API's two servers).
set -euo pipefail
cd "$(dirname "$0")"

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_for() { for _ in $(seq 60); do listening "$1" && return 0; sleep 1; done; echo "nothing listens on port $1" >&2; return 1; }

if ! listening 3306; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  nohup mysqld_safe >/dev/null 2>&1 &
  wait_for 3306
fi

if ! listening 1433; then
  dotnet build stubs/StandIns.csproj -nologo -v q
  cert-sync --user stubs/tls/localhost.crt >/dev/null
  nohup mono stubs/bin/Debug/net48/StandIns.exe stubs > stubs/stand-ins.log 2>&1 &
  wait_for 1433 && wait_for 8443 && wait_for 8444
fi
