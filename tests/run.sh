#!/usr/bin/env bash
# Builds both programs, the tests and the library/activation server stand-in, then runs the tests
# under mono inside Xvfb. The reader's data goes to a fresh folder for the run, never the user's own.
# The stand-in serves a fresh, empty folder (FENRO_LIBRARY_ROOT) on 127.0.0.1:8765, the address the
# reader's config files name; the online tests write their catalog and packages into it.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/FenroRen.Tests/FenroRen.Tests.csproj -c Release -nologo -v q
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
export XDG_CONFIG_HOME="$(mktemp -d)"
export FENRO_LIBRARY_ROOT="$(mktemp -d)"
server_log="$(mktemp)"
mono stubs/LibraryServer/bin/Release/net48/LibraryServer.exe "$FENRO_LIBRARY_ROOT" 8765 >"$server_log" 2>&1 &
server_pid=$!
trap 'kill "$server_pid" 2>/dev/null || true' EXIT
for _ in $(seq 50); do curl -sf -o /dev/null http://127.0.0.1:8765/api/time && break; sleep 0.2; done
# Its start line must be in its log: a server left from another run, holding the port, answers too.
grep -q "serving" "$server_log" || { echo "LibraryServer did not start:" >&2; cat "$server_log" >&2; exit 1; }
echo "LibraryServer log: $server_log"
results="$(mktemp)"
status=0
xvfb-run -a mono "$runner" tests/FenroRen.Tests/bin/Release/net48/FenroRen.Tests.dll -noshadow | tee "$results" || status=$?
# The runner's totals as one plain closing line.
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$results" \
  | while read -r total errors failed skipped; do echo "$((total - errors - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"; done
exit $status
