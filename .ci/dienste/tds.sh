# Startet den TDS-Ersatz für SQL Server (stubs/Wellavik.TdsStandIn, SQLite im Speicher) auf einem freien Port
# und meldet den Tests des TDS-Treibers, wo er horcht. Wird von .ci/test.sh nach dem Bau gesourct.
tds_port=$(freier_port)
export WELLAVIK_TDS_HOST=127.0.0.1
export WELLAVIK_TDS_PORT=$tds_port
export WELLAVIK_TDS_USER=wellavik
export WELLAVIK_TDS_PASSWORD="Ersatz-$RANDOM-Kennwort"
dotnet stubs/Wellavik.TdsStandIn/bin/Release/net10.0/Wellavik.TdsStandIn.dll \
  "$WELLAVIK_TDS_PORT" "$WELLAVIK_TDS_USER" "$WELLAVIK_TDS_PASSWORD" >"$WELLAVIK_LAUF/tds.log" 2>&1 &
tds_pid=$!
stoppe+=("kill $tds_pid")
for _ in $(seq 1 150); do
  if (exec 3<>"/dev/tcp/127.0.0.1/$tds_port") 2>/dev/null; then break; fi
  if ! kill -0 "$tds_pid" 2>/dev/null; then cat "$WELLAVIK_LAUF/tds.log" >&2; echo "TDS-Ersatz ist nicht gestartet" >&2; exit 1; fi
  sleep 0.2
done
(exec 3<>"/dev/tcp/127.0.0.1/$tds_port") 2>/dev/null || { echo "TDS-Ersatz antwortet nicht auf Port $tds_port" >&2; exit 1; }
