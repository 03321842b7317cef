#!/usr/bin/env bash
# Start command: builds AppStart, serves the stand-in update server (stubs/server) on 127.0.0.1,
# points the built AppStart.exe.config at it and runs AppStart under Mono; the server stops when AppStart ends.
set -e
cd "$(dirname "$0")/.."
dotnet build src -c Release
out=src/bin/Release/net48
cp $out/ydzs.exe stubs/server/ydzs/
port=${PORT:-8642}
python3 -m http.server $port --bind 127.0.0.1 --directory stubs/server >/dev/null 2>&1 &
trap "kill $!" EXIT
sed -i "s|\"upPath\" value=\"[^\"]*\"|\"upPath\" value=\"http://127.0.0.1:$port/ydzs/\"|" $out/AppStart.exe.config
mkdir -p "$HOME/Templates"
sleep 1
cd $out
export MONO_IOMAP=all PATH="$OLDPWD/stubs:$PATH"
if [ -n "$DISPLAY" ]; then mono AppStart.exe; else xvfb-run -a mono AppStart.exe; fi
