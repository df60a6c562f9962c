#!/usr/bin/env bash
# Runs the test suite. Without CY_VERITABANI it starts a throwaway MariaDB in a temp folder,
# points CY_VERITABANI at it, runs the tests and stops the server.
set -euo pipefail
cd "$(dirname "$0")/.."
if [ -z "${CY_VERITABANI:-}" ]; then
  dizin=$(mktemp -d)
  mariadb-install-db --user=root --datadir="$dizin/veri" --auth-root-authentication-method=normal >"$dizin/kurulum.log" 2>&1
  mariadbd --user=root --datadir="$dizin/veri" --socket="$dizin/mysql.sock" --skip-networking \
    --pid-file="$dizin/mariadb.pid" --log-error="$dizin/hata.log" &
  sunucu=$!
  trap 'kill $sunucu 2>/dev/null; wait $sunucu 2>/dev/null; rm -rf "$dizin"' EXIT
  for _ in $(seq 60); do
    mariadb --socket="$dizin/mysql.sock" -uroot -e "CREATE DATABASE IF NOT EXISTS mandiralot CHARACTER SET utf8mb4" 2>/dev/null && break
    sleep 1
  done
  export CY_VERITABANI="Server=$dizin/mysql.sock;Protocol=Unix;User ID=root;Database=mandiralot"
fi
dotnet test tests/MandiraLot.Tests "$@"
