#!/usr/bin/env bash
# One-time setup, safe to run again: Debian's Mono and MariaDB, the forms database and its user
# (formsdb.sql), the TLS certificate of the forms API stand-in (made here, never committed; start.sh
# has mono trust it), and the folders that App.config names. It ends by starting the services (start.sh).
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v mono >/dev/null || ! command -v cert-sync >/dev/null || ! command -v mysqld_safe >/dev/null || ! command -v openssl >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel ca-certificates-mono mariadb-server libsqlite3-0 openssl
fi

mkdir -p logs signatures stubs/tls
if [ ! -f stubs/tls/localhost.pfx ]; then
  # A subject of its own: Mono's store files certificates by subject hash, and cert-sync, which
  # replaces the user store's list, drops a new one whose hash an old one has.
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost/O=stand-in $(date +%s%N)" \
    -addext subjectAltName=DNS:localhost,IP:127.0.0.1 -keyout stubs/tls/localhost.key -out stubs/tls/localhost.crt 2>/dev/null
  openssl pkcs12 -export -legacy -in stubs/tls/localhost.crt -inkey stubs/tls/localhost.key -out stubs/tls/localhost.pfx -passout pass:
fi

bash start.sh
mysql -uroot < formsdb.sql
