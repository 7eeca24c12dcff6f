#!/usr/bin/env bash
# Makes sure MariaDB and Redis run on 127.0.0.1, and loads the schema with its user (eod/eod, as
# src/Web.config names them). Runs as root, from Debian's mariadb-server and redis-server.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)

if ! mysqladmin ping --silent > /dev/null 2>&1; then
    mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
    (setsid mysqld_safe --bind-address=127.0.0.1 > /dev/null 2>&1 &)
    for _ in $(seq 60); do mysqladmin ping --silent > /dev/null 2>&1 && break; sleep 1; done
fi
mysql -uroot < "$root/src/Database/schema.sql"
mysql -uroot -e "CREATE USER IF NOT EXISTS 'eod'@'127.0.0.1' IDENTIFIED BY 'eod';
    CREATE USER IF NOT EXISTS 'eod'@'localhost' IDENTIFIED BY 'eod';
    GRANT ALL ON eod.* TO 'eod'@'127.0.0.1'; GRANT ALL ON eod.* TO 'eod'@'localhost';"

if ! redis-cli -h 127.0.0.1 ping > /dev/null 2>&1; then
    redis-server --bind 127.0.0.1 --daemonize yes > /dev/null
    for _ in $(seq 30); do redis-cli -h 127.0.0.1 ping > /dev/null 2>&1 && break; sleep 1; done
fi
