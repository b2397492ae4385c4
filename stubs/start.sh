#!/usr/bin/env bash
# Démarrage de Khôra sur cette machine, avec les remplaçants de stubs/ : le paquet
# remplaçant (stubs/pack) servi sur 127.0.0.1, un dossier .minecraft remplaçant,
# stubs/ en tête du PATH (explorer.exe → launcher remplaçant), puis la fenêtre du
# launcher lancée comme par un utilisateur, sans argument. PORT change le port.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
port=${PORT:-8765}
python3 -m http.server "$port" --bind 127.0.0.1 --directory "$here/pack" >/dev/null 2>&1 &
server=$!
trap 'kill $server' EXIT
for i in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.2; done
export GALBEMEX_PACK_URL="http://127.0.0.1:$port/"
export GALBEMEX_MC_DIR="${GALBEMEX_MC_DIR:-$here/../run/.minecraft}"
mkdir -p "$GALBEMEX_MC_DIR"
export PATH="$here:$PATH"
mono "$here/../src/bin/Debug/net48/KhoraLauncher.exe"
