# PostgreSQL für die Tests von Wellavik.Data.PostgreSql (002) und des PostgreSQL-Plugins (006).
# Wird von .ci/test.sh als root gesourct: installiert PostgreSQL aus Debian, wenn es fehlt, legt einen eigenen
# Cluster in $WELLAVIK_LAUF an (als Benutzer postgres, denn initdb und postgres laufen nicht als root), startet ihn
# auf 127.0.0.1 an einem freien Port mit einem Passwortbenutzer (SCRAM-SHA-256) und TLS (selbstsigniertes Zertifikat,
# beim Start erzeugt) und exportiert WELLAVIK_PG_HOST, _PORT, _USER, _PASSWORD und _DATABASE.
pg_bin=$(ls -d /usr/lib/postgresql/*/bin 2>/dev/null | sort -V | tail -n 1 || true)
if [ -z "$pg_bin" ] || [ ! -x "$pg_bin/postgres" ] || ! command -v openssl >/dev/null || ! id postgres >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql openssl >/dev/null
  pg_bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
fi
pg_dir="$WELLAVIK_LAUF/postgres"
pg_daten="$pg_dir/daten"
export WELLAVIK_PG_HOST=127.0.0.1
export WELLAVIK_PG_PORT
WELLAVIK_PG_PORT=$(freier_port)
export WELLAVIK_PG_USER=wellavik
export WELLAVIK_PG_PASSWORD
WELLAVIK_PG_PASSWORD="pw-$(openssl rand -hex 12)"
export WELLAVIK_PG_DATABASE=wellavik
# Der Benutzer postgres muss durch das Laufverzeichnis hindurch dürfen.
chmod o+x "$WELLAVIK_LAUF"
mkdir -p "$pg_dir"
printf '%s\n' "$WELLAVIK_PG_PASSWORD" >"$pg_dir/passwort"
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=localhost" \
  -keyout "$pg_dir/server.key" -out "$pg_dir/server.crt" 2>/dev/null
chmod 600 "$pg_dir/server.key"
chown -R postgres: "$pg_dir"
runuser -u postgres -- "$pg_bin/initdb" -D "$pg_daten" -U "$WELLAVIK_PG_USER" --pwfile="$pg_dir/passwort" \
  -E UTF8 --no-locale --auth-local=scram-sha-256 --auth-host=scram-sha-256 >"$pg_dir/initdb.log"
cat >>"$pg_daten/postgresql.conf" <<KONF
listen_addresses = '127.0.0.1'
port = $WELLAVIK_PG_PORT
unix_socket_directories = '$pg_dir'
password_encryption = 'scram-sha-256'
ssl = on
ssl_cert_file = '$pg_dir/server.crt'
ssl_key_file = '$pg_dir/server.key'
fsync = off
KONF
runuser -u postgres -- "$pg_bin/pg_ctl" -D "$pg_daten" -l "$pg_dir/server.log" -w -t 60 start >/dev/null
stoppe+=("runuser -u postgres -- '$pg_bin/pg_ctl' -D '$pg_daten' -m immediate -w stop >/dev/null")
PGPASSWORD="$WELLAVIK_PG_PASSWORD" "$pg_bin/psql" -h 127.0.0.1 -p "$WELLAVIK_PG_PORT" -U "$WELLAVIK_PG_USER" \
  -d postgres -qAt -c "CREATE DATABASE $WELLAVIK_PG_DATABASE" >/dev/null
