#!/bin/sh
# Starts Debian's prosody for JabberLib's runs and tests: VirtualHost "localhost", c2s on 127.0.0.1:$PROSODY_PORT
# (default 5222), TLS 1.0 and up allowed (JabberLib offers 1.0 to 1.2), a certificate for localhost made here.
# Usage: start-prosody.sh DIR USER:PASSWORD[:ASKER] ...
#   DIR (e.g. under /tmp) gets the config, certificate, data and prosody.log; prosody's pid goes to DIR/prosody.pid.
#   The users are registered and are on each other's rosters (subscription both); ASKER@localhost's
#   subscription request waits for USER and is handed to USER's client at sign-in.
#   The certificate is made trusted in the Mono user store of $HOME (cert-sync --user): run mono with the same HOME.
# Stop: kill $(cat DIR/prosody.pid)
set -e
DIR=$(mkdir -p "$1" && cd "$1" && pwd); shift
PORT=${PROSODY_PORT:-5222}
mkdir -p "$DIR/data/localhost/roster"
# a subject of its own for each run: Mono keeps one trusted certificate per subject
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/O=shaim $(basename "$DIR")/OU=$(date +%s)-$$/CN=localhost" -addext subjectAltName=DNS:localhost \
  -keyout "$DIR/localhost.key" -out "$DIR/localhost.crt" 2>/dev/null
cert-sync --quiet --user "$DIR/localhost.crt" >/dev/null
cat > "$DIR/prosody.cfg.lua" <<CFG
run_as_root = true
certificates = "$DIR"
pidfile = "$DIR/prosody.pid"
data_path = "$DIR/data"
log = { info = "$DIR/prosody.log" }
modules_enabled = { "roster"; "saslauth"; "tls"; "disco" }
modules_disabled = { "s2s"; "s2s_auth_certs"; "offline" }
c2s_ports = { $PORT }
c2s_interfaces = { "127.0.0.1" }
ssl = { certificate = "$DIR/localhost.crt"; key = "$DIR/localhost.key"; protocol = "tlsv1+"; ciphers = "DEFAULT:@SECLEVEL=0" }
VirtualHost "localhost"
CFG
for U in "$@"; do
  NAME=${U%%:*}; REST=${U#*:}; PASS=${REST%%:*}; ASKER=${REST#"$PASS"}; ASKER=${ASKER#:}
  prosodyctl --config "$DIR/prosody.cfg.lua" register "$NAME" localhost "$PASS"
  { echo "return {"
    [ -n "$ASKER" ] && echo "  [false] = { pending = { [\"$ASKER@localhost\"] = true } };"
    for O in "$@"; do O=${O%%:*}; [ "$O" != "$NAME" ] && echo "  [\"$O@localhost\"] = { subscription = \"both\"; groups = {} };"; done
    echo "};"; } > "$DIR/data/localhost/roster/$NAME.dat"
done
: >"$DIR/prosody.log" # the wait below reads only this run's lines
prosody -F --config "$DIR/prosody.cfg.lua" >"$DIR/prosody.out" 2>&1 &
for i in $(seq 50); do
  grep -q "Activated service 'c2s' on \[127.0.0.1\]:$PORT" "$DIR/prosody.log" 2>/dev/null && exit 0
  sleep 0.2
done
kill $!; echo "prosody did not start, see $DIR/prosody.log" >&2; exit 1
