#!/usr/bin/env bash
# Installs PostgreSQL from Debian's packages when missing, starts it, makes the role and database
# of appsettings.json and loads schema.sql. Safe to run again.
set -e
cd "$(dirname "$0")"
if ! command -v pg_lsclusters >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
if [ -z "$(pg_lsclusters -h)" ]; then
    pg_createcluster "$(ls /usr/lib/postgresql | sort -n | tail -1)" main
fi
pg_lsclusters -h | while read -r version cluster port status rest; do
    [ "$status" = online ] || pg_ctlcluster "$version" "$cluster" start
done
as_postgres() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -tAc "$1"; }
[ "$(as_postgres "select 1 from pg_roles where rolname = 'daldavik'")" = 1 ] ||
    as_postgres "create role daldavik login password 'daldavik'"
[ "$(as_postgres "select 1 from pg_database where datname = 'daldavik'")" = 1 ] ||
    as_postgres "create database daldavik owner daldavik"
PGOPTIONS="-c client_min_messages=warning" PGPASSWORD=daldavik psql -q -v ON_ERROR_STOP=1 -h localhost -U daldavik -d daldavik -f schema.sql
