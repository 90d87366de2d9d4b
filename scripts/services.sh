#!/usr/bin/env bash
# Arranca (o reutiliza) los servicios privados que usan las pruebas e imprime
# en stdout las variables MNT_TEST_* como líneas `export ...`:
#   eval "$(scripts/services.sh)" && dotnet test Mantenedores.sln
# Todo lo demás que cuenta va a stderr. Pensado para Debian 12, como root.
#   PostgreSQL 127.0.0.1:5433, MariaDB 127.0.0.1:3307, Redis 127.0.0.1:6380,
#   SMTP (aiosmtpd, guarda en un Maildir) 127.0.0.1:2525.
# Datos bajo ${MNT_TEST_DIR:-/tmp/mnt-test}. Usuario mnt / clave mnt, base mnt_test.
# Si en un puerto ya responde un servidor (de una ejecución anterior u otro), se reutiliza.
set -euo pipefail

BASE=${MNT_TEST_DIR:-/tmp/mnt-test}
# Los puertos se pueden cambiar si alguno está tomado (las variables exportadas los siguen).
PG_PORT=${MNT_TEST_PG_PORT:-5433} MY_PORT=${MNT_TEST_MYSQL_PORT:-3307}
REDIS_PORT=${MNT_TEST_REDIS_PORT:-6380} SMTP_PORT=${MNT_TEST_SMTP_PORT:-2525}
MAILDIR=$BASE/maildir
PY=/usr/bin/python3   # el de Debian, que es donde queda python3-aiosmtpd

log() { echo "[services] $*" >&2; }
die() { log "ERROR: $*"; exit 1; }
port_open() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
# wait_for DESCRIPCIÓN LOG COMANDO...: reintenta COMANDO hasta 60 s
wait_for() {
  local what=$1 logf=$2; shift 2
  for _ in $(seq 1 120); do "$@" >/dev/null 2>&1 && { log "$what responde"; return 0; }; sleep 0.5; done
  [ -f "$logf" ] && tail -n 30 "$logf" >&2
  die "$what no responde (ver $logf)"
}

[ "$(id -u)" = 0 ] || die "hay que ejecutarlo como root"

# --- paquetes: apt-get update una sola vez, y sólo si falta algo ----------
missing=()
for p in postgresql mariadb-server mariadb-client redis-server redis-tools python3-aiosmtpd; do
  dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q "install ok installed" || missing+=("$p")
done
if [ ${#missing[@]} -gt 0 ]; then
  log "instalando: ${missing[*]}"
  export DEBIAN_FRONTEND=noninteractive
  apt-get update >&2
  apt-get install -y --no-install-recommends "${missing[@]}" >&2
else
  log "paquetes ya instalados"
fi

mkdir -p "$BASE"; cd "$BASE"
chmod 755 "$BASE"

# --- PostgreSQL (5433) ----------------------------------------------------
PG_BIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
PG_DATA=$BASE/pg PG_SOCK=$BASE/pg-sock PG_LOG=$BASE/postgres.log
if runuser -u postgres -- "$PG_BIN/pg_isready" -q -h 127.0.0.1 -p $PG_PORT; then
  log "PostgreSQL ya corre en :$PG_PORT (reutilizado)"
else
  port_open $PG_PORT && die "el puerto $PG_PORT está ocupado por otro proceso"
  mkdir -p "$PG_SOCK"; chown postgres:postgres "$PG_SOCK"
  if [ ! -f "$PG_DATA/PG_VERSION" ]; then
    log "PostgreSQL: initdb en $PG_DATA"
    mkdir -p "$PG_DATA"; chown postgres:postgres "$PG_DATA"; chmod 700 "$PG_DATA"
    runuser -u postgres -- "$PG_BIN/initdb" -D "$PG_DATA" -U postgres -E UTF8 --locale=C.UTF-8 \
      --auth-local=trust --auth-host=scram-sha-256 >"$BASE/initdb.log" 2>&1 \
      || { tail -n 30 "$BASE/initdb.log" >&2; die "initdb falló"; }
  fi
  log "PostgreSQL: arrancando en 127.0.0.1:$PG_PORT"
  touch "$PG_LOG"; chown postgres:postgres "$PG_LOG"
  runuser -u postgres -- "$PG_BIN/pg_ctl" -D "$PG_DATA" -l "$PG_LOG" -w -t 60 \
    -o "-p $PG_PORT -k $PG_SOCK -c listen_addresses=127.0.0.1" start >&2 </dev/null
fi
wait_for "PostgreSQL" "$PG_LOG" runuser -u postgres -- "$PG_BIN/pg_isready" -q -h 127.0.0.1 -p $PG_PORT
# Conexión de administración: el socket propio, o por TCP como postgres (trust) o como mnt.
PSQL=("$PG_BIN/psql" -w -p $PG_PORT -d postgres -v ON_ERROR_STOP=1 -qAt)
if [ -S "$PG_SOCK/.s.PGSQL.$PG_PORT" ]; then PG_ADMIN=(runuser -u postgres -- "${PSQL[@]}" -h "$PG_SOCK" -U postgres)
elif "${PSQL[@]}" -h 127.0.0.1 -U postgres -c 'SELECT 1' >/dev/null 2>&1; then PG_ADMIN=("${PSQL[@]}" -h 127.0.0.1 -U postgres)
elif PGPASSWORD=mnt "${PSQL[@]}" -h 127.0.0.1 -U mnt -c 'SELECT 1' >/dev/null 2>&1; then PG_ADMIN=(env PGPASSWORD=mnt "${PSQL[@]}" -h 127.0.0.1 -U mnt)
else die "PostgreSQL en :$PG_PORT no deja entrar ni como postgres ni como mnt/mnt"; fi
"${PG_ADMIN[@]}" <<'SQL' >&2
SELECT 'CREATE ROLE mnt' WHERE NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = 'mnt')\gexec
ALTER ROLE mnt WITH LOGIN SUPERUSER CREATEDB CREATEROLE PASSWORD 'mnt';
SELECT 'CREATE DATABASE mnt_test OWNER mnt' WHERE NOT EXISTS (SELECT 1 FROM pg_database WHERE datname = 'mnt_test')\gexec
SQL
log "PostgreSQL: usuario mnt y base mnt_test listos"

# --- MariaDB (3307) -------------------------------------------------------
MY_DATA=$BASE/mysql MY_SOCK=$BASE/mysql.sock MY_LOG=$BASE/mariadb.log
MY_ADMIN=(mariadb --no-defaults -S "$MY_SOCK" -u root)
MY_TCP=(--no-defaults -h 127.0.0.1 -P $MY_PORT -u mnt -pmnt)
if mariadb-admin --no-defaults -S "$MY_SOCK" -u root ping >/dev/null 2>&1; then
  log "MariaDB ya corre en :$MY_PORT (reutilizado)"
elif mariadb-admin "${MY_TCP[@]}" ping >/dev/null 2>&1; then
  log "MariaDB ya corre en :$MY_PORT (otra instancia; reutilizada con mnt/mnt)"
  MY_ADMIN=(mariadb "${MY_TCP[@]}")
else
  port_open $MY_PORT && die "el puerto $MY_PORT está ocupado por otro proceso"
  if [ ! -d "$MY_DATA/mysql" ]; then
    log "MariaDB: mariadb-install-db en $MY_DATA"
    mkdir -p "$MY_DATA"
    mariadb-install-db --no-defaults --user=root --datadir="$MY_DATA" --skip-test-db \
      --auth-root-authentication-method=socket >"$BASE/mariadb-install.log" 2>&1 \
      || { tail -n 30 "$BASE/mariadb-install.log" >&2; die "mariadb-install-db falló"; }
  fi
  log "MariaDB: arrancando en 127.0.0.1:$MY_PORT"
  setsid nohup mariadbd --no-defaults --user=root --datadir="$MY_DATA" --socket="$MY_SOCK" \
    --port=$MY_PORT --bind-address=127.0.0.1 --pid-file="$BASE/mariadb.pid" --log-error="$MY_LOG" \
    --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci \
    </dev/null >>"$MY_LOG" 2>&1 &
fi
wait_for "MariaDB" "$MY_LOG" "${MY_ADMIN[@]}" -e 'SELECT 1'
"${MY_ADMIN[@]}" <<'SQL'
CREATE USER IF NOT EXISTS 'mnt'@'127.0.0.1' IDENTIFIED BY 'mnt';
CREATE USER IF NOT EXISTS 'mnt'@'localhost' IDENTIFIED BY 'mnt';
ALTER USER 'mnt'@'127.0.0.1' IDENTIFIED BY 'mnt';
ALTER USER 'mnt'@'localhost' IDENTIFIED BY 'mnt';
GRANT ALL PRIVILEGES ON *.* TO 'mnt'@'127.0.0.1' WITH GRANT OPTION;
GRANT ALL PRIVILEGES ON *.* TO 'mnt'@'localhost' WITH GRANT OPTION;
CREATE DATABASE IF NOT EXISTS mnt_test CHARACTER SET utf8mb4;
FLUSH PRIVILEGES;
SQL
log "MariaDB: usuario mnt y base mnt_test listos"

# --- Redis (6380) ---------------------------------------------------------
REDIS_DIR=$BASE/redis REDIS_LOG=$BASE/redis.log
if [ "$(redis-cli -h 127.0.0.1 -p $REDIS_PORT ping 2>/dev/null)" = PONG ]; then
  log "Redis ya corre en :$REDIS_PORT (reutilizado)"
else
  port_open $REDIS_PORT && die "el puerto $REDIS_PORT está ocupado por otro proceso"
  mkdir -p "$REDIS_DIR"
  log "Redis: arrancando en 127.0.0.1:$REDIS_PORT"
  redis-server --port $REDIS_PORT --bind 127.0.0.1 --daemonize yes --dir "$REDIS_DIR" \
    --pidfile "$BASE/redis.pid" --logfile "$REDIS_LOG" --save "" --appendonly no >&2 </dev/null
fi
wait_for "Redis" "$REDIS_LOG" sh -c "redis-cli -h 127.0.0.1 -p $REDIS_PORT ping | grep -q PONG"

# --- SMTP (2525) -> Maildir -----------------------------------------------
SMTP_LOG=$BASE/smtp.log
if port_open $SMTP_PORT; then
  log "SMTP ya escucha en :$SMTP_PORT (reutilizado)"
else
  mkdir -p "$MAILDIR"/{new,cur,tmp}
  log "SMTP: aiosmtpd en 127.0.0.1:$SMTP_PORT, correo a $MAILDIR"
  setsid nohup "$PY" -m aiosmtpd -n -l 127.0.0.1:$SMTP_PORT -c aiosmtpd.handlers.Mailbox "$MAILDIR" \
    </dev/null >>"$SMTP_LOG" 2>&1 &
fi
wait_for "SMTP" "$SMTP_LOG" port_open $SMTP_PORT

# --- variables para las pruebas (stdout) ----------------------------------
cat <<EOF
export MNT_TEST_PG='Host=127.0.0.1;Port=$PG_PORT;Username=mnt;Password=mnt;Database=mnt_test'
export MNT_TEST_MYSQL='Server=127.0.0.1;Port=$MY_PORT;User ID=mnt;Password=mnt;Database=mnt_test'
export MNT_TEST_REDIS='127.0.0.1:$REDIS_PORT'
export MNT_TEST_SMTP_HOST='127.0.0.1'
export MNT_TEST_SMTP_PORT='$SMTP_PORT'
export MNT_TEST_MAILDIR='$MAILDIR'
EOF
