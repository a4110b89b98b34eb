#!/bin/sh
# Stand-in for the chat client, a host program that is not rebuilt here: lays out a Phoenix
# install under the root given, as Phoenix expects it. The launcher starts the client and exits;
# the client is a copy of sleep, so it keeps running until it is closed. It hashes as no real
# client does, so Inspect refuses it.
set -e
mkdir -p "$1/phoenix-2.0.101321"
cp "$(command -v sleep)" "$1/phoenix-2.0.101321/Discord.exe"
printf '#!/bin/sh\n"$(dirname "$0")/phoenix-2.0.101321/Discord.exe" 300 >/dev/null 2>&1 &\n' > "$1/Discord.exe"
chmod +x "$1/Discord.exe"
printf 'distribution = "phoenix"\n' > "$1/launcher_settings.toml"
