#!/usr/bin/env bash
# Starts the installer against the stand-in download server: Python's own http.server,
# bound to 127.0.0.1, serving stubs/server laid out as the real server is.
set -e
cd "$(dirname "$0")/.."
port=${PORT:-8765}
out=src/bin/Debug/net48
[ -f $out/Jumurdzsakgyurujetelepito2.exe ] || dotnet build src
python3 -m http.server --bind 127.0.0.1 "$port" --directory stubs/server >/dev/null 2>&1 &
server=$!
trap 'kill $server' EXIT
sed -i "s|<value>.*files.json</value>|<value>http://127.0.0.1:$port/JumurdzsakGyuruje/files.json</value>|" $out/Jumurdzsakgyurujetelepito2.exe.config
MONO_IOMAP=all mono $out/Jumurdzsakgyurujetelepito2.exe
