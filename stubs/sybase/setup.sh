#!/usr/bin/env bash
# Stand-in: um servidor Sybase SQL Anywhere com o seu driver ODBC e o DSN registrado no Windows.
# Cria um banco PostgreSQL cujo schema sys responde às consultas de catálogo SQL Anywhere do
# worker, o DSN no unixODBC (driver "PostgreSQL Unicode") e o mesmo DSN no registro do Mono
# (HKCU\Software\ODBC\ODBC.INI\ODBC Data Sources, driver "SQL Anywhere 17"), onde o
# ConnectionDiscoveryService/RegistryReader o encontram. Idempotente; rodar como root:
#   bash stubs/sybase/setup.sh
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"

# Mesmo nome em tests/ (SybaseStandIn.Dsn).
DSN=AlviFen_Sybase
DRIVER_NAME="SQL Anywhere 17"
DB=alvifen_sybase
ROLE=alvifen
PASSWORD=alvifen

# PostgreSQL no ar.
if ! pg_isready -q -h 127.0.0.1; then
    service postgresql start
    for _ in $(seq 30); do pg_isready -q -h 127.0.0.1 && break; sleep 1; done
fi

as_postgres() { su postgres -c "psql -v ON_ERROR_STOP=1 -qtA $*"; }

# Usuário e banco (o usuário é dono do banco; o schema dba vem primeiro no search_path).
if [ -z "$(as_postgres "-c \"SELECT 1 FROM pg_roles WHERE rolname = '$ROLE'\"")" ]; then
    as_postgres "-c \"CREATE ROLE $ROLE LOGIN PASSWORD '$PASSWORD'\""
fi
if [ -z "$(as_postgres "-c \"SELECT 1 FROM pg_database WHERE datname = '$DB'\"")" ]; then
    as_postgres "-c \"CREATE DATABASE $DB OWNER $ROLE\""
fi
as_postgres "-c \"ALTER ROLE $ROLE IN DATABASE $DB SET search_path = dba, public\""

# Objetos de exemplo e o catálogo SYS (recriados a cada execução).
PGPASSWORD=$PASSWORD PGOPTIONS="-c client_min_messages=warning" psql -h 127.0.0.1 -U $ROLE -d $DB -v ON_ERROR_STOP=1 -q \
    -f "$here/sample.sql" -f "$here/catalog.sql"

# DSN do sistema no unixODBC (substitui o anterior, se houver).
odbcinst -u -s -l -n "$DSN" >/dev/null 2>&1 || true
odbcinst -i -s -l -r >/dev/null <<EOF
[$DSN]
Description=Stand-in do SQL Anywhere (PostgreSQL)
Driver=PostgreSQL Unicode
Servername=127.0.0.1
Port=5432
Database=$DB
Username=$ROLE
Password=$PASSWORD
EOF

# DSN no registro emulado do Mono (~/.mono/registry), como o ODBC do Windows o registra.
csharp -e "using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@\"Software\\ODBC\\ODBC.INI\\ODBC Data Sources\")) { k.SetValue(\"$DSN\", \"$DRIVER_NAME\"); k.Flush(); }" >/dev/null

echo "DSN $DSN pronto (banco $DB; driver registrado: $DRIVER_NAME)."
