#!/bin/bash
# Starts a throwaway MariaDB for the DAO tests and the server (run as root; needs apt package mariadb-server).
# 127.0.0.1:3306, fresh data directory each run; database $DB_NAME and user $DB_USER (all rights on databases named ${DB_NAME}*). Settings go to $DIR/env.
set -e
DIR=${DB_DIR:-/tmp/mariadb-ci}; DB_NAME=${DB_NAME:-miletia}; DB_USER=${DB_USER:-miletia}; DB_PASSWORD=${DB_PASSWORD:-miletia-ci}
systemctl stop mariadb 2>/dev/null || true  # the packaged service would hold port 3306
PID=$(cat "$DIR/mariadbd.pid" 2>/dev/null || true)  # only our own earlier mariadbd, never a reused pid
[ -n "$PID" ] && grep -qa mariadbd "/proc/$PID/cmdline" 2>/dev/null && kill "$PID" && while [ -e "$DIR/mariadbd.pid" ]; do sleep 0.2; done
rm -rf "$DIR" && mkdir -p "$DIR"
mariadb-install-db --user=root --datadir="$DIR/data" --skip-test-db > "$DIR/install.log" 2>&1
mariadbd --no-defaults --user=root --datadir="$DIR/data" --socket="$DIR/mariadbd.sock" --pid-file="$DIR/mariadbd.pid" \
  --bind-address=127.0.0.1 --port=3306 --character-set-server=utf8mb4 --log-error="$DIR/mariadbd.log" >/dev/null 2>&1 &
for i in $(seq 100); do mariadb-admin --socket="$DIR/mariadbd.sock" ping >/dev/null 2>&1 && break; sleep 0.2; done
mariadb-admin --socket="$DIR/mariadbd.sock" ping >/dev/null 2>&1 || { cat "$DIR/mariadbd.log"; exit 1; }
mariadb --socket="$DIR/mariadbd.sock" <<SQL
CREATE DATABASE \`$DB_NAME\`;
CREATE USER '$DB_USER'@'127.0.0.1' IDENTIFIED BY '$DB_PASSWORD';
CREATE USER '$DB_USER'@'localhost' IDENTIFIED BY '$DB_PASSWORD';
GRANT ALL ON \`${DB_NAME}%\`.* TO '$DB_USER'@'127.0.0.1';
GRANT ALL ON \`${DB_NAME}%\`.* TO '$DB_USER'@'localhost';
SQL
printf 'export DB_HOST=127.0.0.1 DB_PORT=3306 DB_NAME=%s DB_USER=%s DB_PASSWORD=%s\n' "$DB_NAME" "$DB_USER" "$DB_PASSWORD" > "$DIR/env"
