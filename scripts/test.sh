#!/usr/bin/env bash
# Compila y pasa las pruebas desde una copia limpia (Debian 12, root, sólo el SDK de .NET):
#   bash scripts/test.sh                      # servicios + dotnet test Mantenedores.sln
#   bash scripts/test.sh --filter Nombre      # los argumentos van tal cual a dotnet test
#   bash scripts/test.sh --services-only      # sólo arranca los servicios e imprime los export
# Los servicios (PostgreSQL, MariaDB, Redis, SMTP) los arranca scripts/services.sh.
set -euo pipefail

ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
cd "$ROOT"

if [ "${1:-}" = "--services-only" ]; then
  exec bash scripts/services.sh
fi

echo "== Servicios de prueba (scripts/services.sh)"
exports=$(bash scripts/services.sh)
eval "$exports"
echo "== Variables para las pruebas:"
echo "$exports" | sed 's/^/   /'

echo "== dotnet test Mantenedores.sln $*"
LOG=$(mktemp)
trap 'rm -f "$LOG"' EXIT
set +e
dotnet test Mantenedores.sln "$@" 2>&1 | tee "$LOG"
rc=${PIPESTATUS[0]}
set -e

# Resumen en una línea "N passed, N failed" sumando las de cada ensamblado de pruebas.
awk '/(Passed|Failed)! +- +Failed: +[0-9]+, +Passed: +[0-9]+/ {
       for (i = 1; i <= NF; i++) { if ($i == "Failed:") f += $(i+1); if ($i == "Passed:") p += $(i+1); if ($i == "Skipped:") s += $(i+1) }
       n++ }
     END { if (n) printf "%d passed, %d failed, %d skipped\n", p, f, s }' "$LOG"

[ $rc -eq 0 ] && echo "== Pruebas OK" || echo "== dotnet test terminó con código $rc"
exit $rc
