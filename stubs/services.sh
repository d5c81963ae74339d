#!/usr/bin/env bash
# Stand-ins for production's servers: PostgreSQL (Debian) for the database server, Debian's aiosmtpd for
# the SMTP server, which keeps every mail in the Maildir mail/. Installs both when missing, starts them and
# creates the role and database that src/App.config names. Safe to run twice.
set -e
cd "$(dirname "$0")/.."
if ! dpkg -s postgresql python3-aiosmtpd >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql python3-aiosmtpd
fi
service postgresql start
until runuser -u postgres -- pg_isready -q; do sleep 1; done
psql() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -tAc "$1"; }
[ -n "$(psql "SELECT 1 FROM pg_roles WHERE rolname = 'syncamlcs'")" ] || psql "CREATE ROLE syncamlcs LOGIN PASSWORD 'syncamlcs'"
[ -n "$(psql "SELECT 1 FROM pg_database WHERE datname = 'AlphaII'")" ] || psql 'CREATE DATABASE "AlphaII" OWNER syncamlcs'
if ! ss -ltn | grep -q '127.0.0.1:25 '; then
    mkdir -p mail/cur mail/new mail/tmp
    nohup /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:25 -c aiosmtpd.handlers.Mailbox mail >/dev/null 2>&1 &
    until ss -ltn | grep -q '127.0.0.1:25 '; do sleep 1; done
fi
