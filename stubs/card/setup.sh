#!/usr/bin/env bash
# Stand-in for the smart card and its middleware (README "Stand-ins: the smart card"). Run as root:
#   bash stubs/card/setup.sh       makes sure card 1 is in reader "Virtual PCD 00 00" (other cards stay as they are)
#   bash stubs/card/setup.sh 2     cards 1 and 2 ("Virtual PCD 00 00" and "Virtual PCD 00 01")
#   bash stubs/card/setup.sh 1     card 1 only: card 2 is taken out of its reader (its token is kept)
#   bash stubs/card/setup.sh 0     no card: both are taken out of their readers
# Idempotent and safe to run again while programs use the cards: it installs what is missing, starts pcscd and
# the virtual cards if they are not running, and personalises a card's SoftHSM2 token only once.
# Leaves: pcscd with vpcd's readers, stubs/card/vicc.py as the card in each reader, SoftHSM2 tokens in
# /var/lib/asign-card, and the stand-in PKCS#11 module /usr/lib/libASignP11.so (asignp11.c) in front of them.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
dir=/var/lib/asign-card
user_pin=123456
so_pin=12345678
wanted="${1:-}"
case "$wanted" in ""|0|1|2) ;; *) echo "usage: setup.sh [0|1|2]  (vpcd has two readers)" >&2; exit 2 ;; esac
export DEBIAN_FRONTEND=noninteractive

packages="pcscd libpcsclite1 libpcsclite-dev vsmartcard-vpcd softhsm2 opensc libp11-kit-dev gcc libc6-dev python3 python3-pykcs11 python3-cryptography"
missing=""
for p in $packages; do
    dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q "ok installed" || missing="$missing $p"
done
if [ -n "$missing" ]; then
    apt-get install -y -qq --no-install-recommends $missing > /dev/null || { apt-get update -qq && apt-get install -y -qq --no-install-recommends $missing > /dev/null; }
fi

mkdir -p "$dir/tokens" /run/asign-card
exec 9> "$dir/setup.lock"
flock 9

# the stand-in PKCS#11 module; replaced by rename, so programs that have it loaded keep their copy
if [ ! -e /usr/lib/libASignP11.so ] || [ "$here/asignp11.c" -nt /usr/lib/libASignP11.so ]; then
    gcc -shared -fPIC -O2 -Wall -I/usr/include/PCSC -I/usr/include/p11-kit-1 -o /usr/lib/.libASignP11.so.new "$here/asignp11.c" -ldl -lpcsclite
    mv -f /usr/lib/.libASignP11.so.new /usr/lib/libASignP11.so
fi

cat > "$dir/softhsm2.conf" <<CONF
directories.tokendir = $dir/tokens/
objectstore.backend = file
log.level = ERROR
slots.removable = true
slots.mechanisms = ALL
library.reset_on_fork = false
CONF
export SOFTHSM2_CONF="$dir/softhsm2.conf"

pgrep -x pcscd > /dev/null || pcscd 9>&-

if [ -z "$wanted" ]; then cards="1"; else cards="$(seq 1 "$wanted")"; fi
for n in $cards; do
    reader="Virtual PCD 00 0$((n - 1))"
    label="stand-in card $n"
    if ! grep -q "	$reader\$" "$dir/cards.conf" 2>/dev/null || ! [ -s "$dir/card$n.chipid" ]; then
        softhsm2-util --delete-token --token "$label" > /dev/null 2>&1 || true
        softhsm2-util --init-token --free --label "$label" --so-pin "$so_pin" --pin "$user_pin" > /dev/null
        /usr/bin/python3 "$here/personalise.py" "$n" "$label" "$user_pin"
    fi
    pidfile="/run/asign-card/vicc-$n.pid"
    if ! pgrep -f "card/vicc.py --port $((35963 + n - 1)) " > /dev/null; then
        setsid /usr/bin/python3 "$here/vicc.py" --port $((35963 + n - 1)) --chip-id "$(cat "$dir/card$n.chipid")" \
            < /dev/null > /dev/null 2>&1 9>&- &
        echo $! > "$pidfile"
    fi
done
if [ -n "$wanted" ]; then
    for pidfile in /run/asign-card/vicc-*.pid; do
        n="${pidfile##*/vicc-}"; n="${n%.pid}"
        if [ "$n" -gt "$wanted" ]; then
            grep -qs vicc.py "/proc/$(cat "$pidfile")/cmdline" && kill "$(cat "$pidfile")"
            rm -f "$pidfile"
        fi
    done
fi
chmod -R a+rwX "$dir/tokens"

# wait until pcscd sees each card in its reader
for n in $cards; do
    for i in $(seq 1 50); do
        opensc-tool -r "Virtual PCD 00 0$((n - 1))" -a > /dev/null 2>&1 && break
        [ "$i" -lt 50 ] || { echo "setup.sh: no card in reader Virtual PCD 00 0$((n - 1))" >&2; exit 1; }
        sleep 0.2
    done
done
