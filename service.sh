#!/usr/bin/env bash
# Servicio de archivos en http://127.0.0.1:8086 (MariaDB en 3307, fastcgi-mono-server4 en 9086, nginx).
# uso: bash service.sh start | stop | test
set -euo pipefail
cd "$(dirname "$0")"
web=$PWD/src/mvc/microservices/exe-web-service-files
run=/tmp/exe-web-service-files
sql="mariadb --socket=$run/db/db.sock"

start() {
  dotnet build "$web" -nologo -v q
  mkdir -p "$run"
  [ -d "$run/db" ] || mariadb-install-db --user=mysql --datadir="$run/db" >"$run/db.log" 2>&1
  mariadbd --user=mysql --datadir="$run/db" --socket="$run/db/db.sock" --port=3307 --bind-address=127.0.0.1 >>"$run/db.log" 2>&1 &
  for i in $(seq 60); do $sql -e "SELECT 1" >/dev/null 2>&1 && break; sleep 1; done
  $sql -e "CREATE USER IF NOT EXISTS 'files'@'127.0.0.1' IDENTIFIED BY 'files'"
  for db in SRVSQL SRVSQL_FILE; do
    $sql -e "CREATE DATABASE IF NOT EXISTS $db; GRANT ALL ON $db.* TO 'files'@'127.0.0.1'"
    $sql $db <"$web/schema.sql"
  done
  setsid fastcgi-mono-server4 /applications=/:"$web" /socket=tcp:127.0.0.1:9086 >"$run/mono.log" 2>&1 &
  echo $! >"$run/mono.pid"
  nginx -p "$web" -c "$web/nginx.conf"
  for i in $(seq 120); do curl -sf http://127.0.0.1:8086/v1/Service >/dev/null && break; sleep 1; done
  echo "servicio en http://127.0.0.1:8086"
}

stop() {
  [ -f "$run/nginx.pid" ] && nginx -p "$web" -c "$web/nginx.conf" -s stop 2>/dev/null || true
  [ -f "$run/mono.pid" ] && kill -- -"$(cat "$run/mono.pid")" 2>/dev/null; rm -f "$run/mono.pid"
  mariadb-admin --socket="$run/db/db.sock" shutdown 2>/dev/null || true
}

case "${1:-}" in
  start) start ;;
  stop) stop ;;
  test) stop; rm -rf "$run/db"; start; trap stop EXIT; $sql SRVSQL <tests/ServiceTests/seed.sql; dotnet test tests/ServiceTests -nologo ;;
  *) echo "uso: bash service.sh start | stop | test"; exit 2 ;;
esac
