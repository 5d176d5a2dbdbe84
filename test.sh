#!/usr/bin/env bash
# Builds the solution, starts what the tests need on 127.0.0.1, runs the tests and stops it all again.
set -euo pipefail
cd "$(dirname "$0")"

free_port() { python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1]); s.close()'; }
wait_for() { for _ in $(seq 1 100); do curl -s -o /dev/null "$1" && return 0; sleep 0.2; done; echo "not reachable: $1" >&2; return 1; }

dotnet build S3Sync.sln -nologo -v q

pids=()
cleanup() { for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done; }
trap cleanup EXIT

moto_port=$(free_port)
moto_server -H 127.0.0.1 -p "$moto_port" >/tmp/s3sync-moto.log 2>&1 &
pids+=($!)
export S3SYNC_S3_URL="http://127.0.0.1:$moto_port"
wait_for "$S3SYNC_S3_URL"

standin_port=$(free_port)
dotnet stubs/StandInServices/bin/Debug/net10.0/StandInServices.dll "$standin_port" >/tmp/s3sync-standin.log 2>&1 &
pids+=($!)
export S3SYNC_STANDIN_URL="http://127.0.0.1:$standin_port"
wait_for "$S3SYNC_STANDIN_URL/"

rm -rf TestResults
status=0
dotnet test tests/S3SyncCommon.Tests/S3SyncCommon.Tests.csproj --no-build -nologo \
  --logger "trx;LogFileName=results.trx" --results-directory TestResults || status=$?

python3 - <<'PY'
import glob, re
text = "".join(open(f, encoding="utf-8").read() for f in glob.glob("TestResults/*.trx"))
counters = re.search(r'<Counters [^>]*passed="(\d+)" failed="(\d+)"', text)
print(f"{counters.group(1)} passed, {counters.group(2)} failed" if counters else "0 passed, 0 failed")
PY
exit $status
