#!/usr/bin/env bash
# The one test command: builds the solution, installs and starts what the tests need
# (each script in .ci/dienste/ starts one server and exports where the tests find it),
# runs every test project and stops the servers again.
set -euo pipefail
cd "$(dirname "$0")/.."
export PATH="$PATH:/usr/sbin:/sbin"
export WELLAVIK_LAUF
WELLAVIK_LAUF=$(mktemp -d)
stoppe=()
aufraeumen() {
  for ((i = ${#stoppe[@]} - 1; i >= 0; i--)); do eval "${stoppe[i]}" || true; done
  rm -rf "$WELLAVIK_LAUF"
}
trap aufraeumen EXIT
# Eine freie Portnummer auf 127.0.0.1.
freier_port() {
  python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1]); s.close()'
}
dotnet build Wellavik.MultiSQLManager.sln -c Release -nologo -v q
for dienst in .ci/dienste/*.sh; do
  [ -e "$dienst" ] || continue
  # shellcheck source=/dev/null
  source "$dienst"
done
set +e
dotnet test Wellavik.MultiSQLManager.sln -c Release --no-build -nologo 2>&1 | tee "$WELLAVIK_LAUF/test.log"
status=${PIPESTATUS[0]}
set -e
summe() { grep -oE "$1: +[0-9]+" "$WELLAVIK_LAUF/test.log" | awk '{ n += $2 } END { print n + 0 }'; }
echo "$(summe Passed) passed, $(summe Failed) failed, $(summe Skipped) skipped"
exit "$status"
