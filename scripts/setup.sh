#!/usr/bin/env bash
# Shared setup of the README's commands: installs Mono and MariaDB when missing and starts MariaDB.
set -e
if ! command -v mono-service >/dev/null || ! command -v mariadbd >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete mariadb-server >/dev/null
fi
if ! mariadb -e "SELECT 1" >/dev/null 2>&1; then
    mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
    (setsid mysqld_safe --user=mysql >/dev/null 2>&1 &)
    for i in $(seq 1 60); do mariadb -e "SELECT 1" >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb -e "SELECT 1" >/dev/null
