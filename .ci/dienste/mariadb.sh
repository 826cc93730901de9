# MariaDB für die Tests von Wellavik.Data.MySql (003) und dem MySQL-Plugin (008).
# Wird von .ci/test.sh mit `source` geladen: startet einen eigenen mariadbd auf 127.0.0.1 mit eigenem
# Datenordner unter $WELLAVIK_LAUF, legt die Testbenutzer an und exportiert WELLAVIK_MY_*:
# HOST, PORT, DATABASE, USER/PASSWORD (mysql_native_password, alle Rechte), ED_USER/ED_PASSWORD (ed25519,
# Rechte auf der Testdatenbank). TLS ist an (selbst signiert), local_infile ebenso.
if ! command -v mariadbd >/dev/null || ! command -v mariadb-install-db >/dev/null || ! command -v openssl >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server mariadb-client openssl >/dev/null
fi
my_dir="$WELLAVIK_LAUF/mariadb"
mkdir -p "$my_dir/daten"
# Selbst signiertes Zertifikat für den TLS-Test (SslMode=Required prüft es nicht).
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=127.0.0.1" \
  -keyout "$my_dir/server-key.pem" -out "$my_dir/server-cert.pem" >/dev/null 2>&1
mariadb-install-db --no-defaults --user=root --datadir="$my_dir/daten" --auth-root-authentication-method=socket \
  --skip-test-db >"$my_dir/install.log" 2>&1
WELLAVIK_MY_PORT=$(freier_port)
mariadbd --no-defaults --user=root --datadir="$my_dir/daten" --bind-address=127.0.0.1 --port="$WELLAVIK_MY_PORT" \
  --socket="$my_dir/mariadb.sock" --pid-file="$my_dir/mariadb.pid" --log-error="$my_dir/fehler.log" \
  --local-infile=1 --ssl-cert="$my_dir/server-cert.pem" --ssl-key="$my_dir/server-key.pem" \
  --skip-name-resolve --innodb-buffer-pool-size=32M >"$my_dir/aus.log" 2>&1 &
my_pid=$!
stoppe+=("kill $my_pid; wait $my_pid 2>/dev/null")
for _ in $(seq 1 120); do
  mariadb --no-defaults -uroot --socket="$my_dir/mariadb.sock" -e "SELECT 1" >/dev/null 2>&1 && break
  kill -0 "$my_pid" 2>/dev/null || { cat "$my_dir/fehler.log" >&2; exit 1; }
  sleep 0.5
done
mariadb --no-defaults -uroot --socket="$my_dir/mariadb.sock" <<'SQL'
INSTALL SONAME 'auth_ed25519';
CREATE DATABASE wellavik_test;
CREATE USER 'wellavik'@'%' IDENTIFIED WITH mysql_native_password USING PASSWORD('wellavik-kennwort');
GRANT ALL PRIVILEGES ON *.* TO 'wellavik'@'%';
CREATE USER 'wellavik_ed'@'%' IDENTIFIED VIA ed25519 USING PASSWORD('ed-kennwort');
GRANT ALL PRIVILEGES ON wellavik_test.* TO 'wellavik_ed'@'%';
SQL
export WELLAVIK_MY_HOST=127.0.0.1 WELLAVIK_MY_PORT
export WELLAVIK_MY_USER=wellavik WELLAVIK_MY_PASSWORD=wellavik-kennwort WELLAVIK_MY_DATABASE=wellavik_test
export WELLAVIK_MY_ED_USER=wellavik_ed WELLAVIK_MY_ED_PASSWORD=ed-kennwort
