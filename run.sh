#!/usr/bin/env bash
# ./run.sh test   installs what is missing, builds, runs the tests
# ./run.sh start  installs what is missing, builds, starts the site on 127.0.0.1 (Ctrl-C stops it)
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v fastcgi-mono-server4 >/dev/null || ! command -v nginx >/dev/null; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update && apt-get install -y mono-complete mono-fastcgi-server4 nginx-light
fi
dotnet build -c Release CyratecAppSinaFeed.slnx
case "${1:-}" in
test)
    packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
    mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Release/net48/Cyratec.App.SinaFeed.Tests.dll ;;
start)
    trap 'kill $(jobs -p) 2>/dev/null' EXIT
    trap 'exit 130' INT TERM
    python3 stubs/sina/sina.py 8931 &
    fastcgi-mono-server4 /applications=/:"$PWD/Cyratec.App.SinaFeed.Web/" /socket=tcp:127.0.0.1:9000 &
    nginx -e stderr -p "$PWD/" -c nginx.conf -g 'daemon off;' &
    echo "Feed: http://127.0.0.1:8080/Default.aspx?SinaUserId=1700000001"
    wait ;;
*)
    echo "usage: $0 test|start" >&2; exit 2 ;;
esac
