#!/usr/bin/env bash
# Shared setup of the README's commands: installs Mono and MariaDB when missing, starts MariaDB,
# and creates the database user and, when absent, the xLab, portal and client databases named by
# the program's appsettings.json from the shipped schemas. Arguments: portal client ids whose
# databases (client_prefix + id) are to exist.
set -e
cd "$(dirname "$0")/.."
if ! command -v mono-service >/dev/null || ! command -v mariadbd >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete mariadb-server >/dev/null
fi
if ! mariadb -e "SELECT 1" >/dev/null 2>&1; then
    mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
    (setsid mysqld_safe --user=mysql >/dev/null 2>&1 &)
    for i in $(seq 1 60); do mariadb -e "SELECT 1" >/dev/null 2>&1 && break; sleep 1; done
fi
# Prints: user password xlab_db portal_db client_prefix
read -r DB_USER DB_PASS XLAB_DB PORTAL_DB CLIENT_PREFIX < <(python3 - <<'PY'
import json
db = json.load(open("src/LORVOLIX/appsettings.json"))["ApiDb"]
def cn(k): return dict(p.split("=", 1) for p in db[k]["cn"].split(";") if p)
print(cn("xlab")["User ID"], cn("xlab")["Password"], cn("xlab")["Database"], cn("portal")["Database"], cn("client_prefix")["Database"])
PY
)
mariadb -e "CREATE USER IF NOT EXISTS '$DB_USER'@'localhost' IDENTIFIED BY '$DB_PASS';
CREATE USER IF NOT EXISTS '$DB_USER'@'127.0.0.1' IDENTIFIED BY '$DB_PASS';
GRANT ALL ON *.* TO '$DB_USER'@'localhost'; GRANT ALL ON *.* TO '$DB_USER'@'127.0.0.1';"
create_db() {  # database, schema file
    if [ -z "$(mariadb -N -e "SHOW DATABASES LIKE '$1'")" ]; then
        mariadb -e "CREATE DATABASE \`$1\`" && mariadb "$1" < "$2"
    fi
}
create_db "$XLAB_DB" stubs/xLab/xlab.sql
create_db "$PORTAL_DB" src/WebPortal/sql/portal.sql
for client in "$@"; do create_db "$CLIENT_PREFIX$client" src/WebPortal/sql/client.sql; done
