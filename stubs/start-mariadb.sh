#!/usr/bin/env bash
# Starts the local MariaDB server (the SQL Server replacement) and creates the account pulse/pulse
# that the tests, the example and the README use.
set -euo pipefail
if ! mariadb-admin ping >/dev/null 2>&1; then
    service mariadb start || (mysqld_safe >/dev/null 2>&1 &)
    for i in $(seq 1 30); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
fi
for host in localhost 127.0.0.1; do
    mariadb -e "CREATE USER IF NOT EXISTS 'pulse'@'$host' IDENTIFIED BY 'pulse'; GRANT ALL PRIVILEGES ON *.* TO 'pulse'@'$host' WITH GRANT OPTION;"
done
