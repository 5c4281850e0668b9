#!/usr/bin/env bash
# Installs what is missing (Debian), builds the programs and the stand-ins, and runs every test
# under Xvfb. Ends with a line "N passed, N failed".
set -uo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
run="$root/.run/test"

need=()
command -v mono >/dev/null || need+=(mono-devel)
command -v Xvfb >/dev/null || need+=(xvfb)
command -v gcc >/dev/null || need+=(gcc)
[ -f /usr/include/X11/Xlib.h ] || need+=(libx11-dev)
command -v xdg-open >/dev/null || need+=(xdg-utils)
command -v script >/dev/null || need+=(bsdutils)
command -v python3 >/dev/null || need+=(python3)
if [ ${#need[@]} -gt 0 ]; then
  sudo=""; [ "$(id -u)" = 0 ] || sudo=sudo
  $sudo apt-get update -qq && DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq "${need[@]}" >/dev/null || exit 1
fi

rm -rf "$run" && mkdir -p "$run/home" "$run/sim"
"$root/stubs/build.sh" "$root/.run/lib" || { echo "0 passed, 1 failed"; exit 1; }
dotnet build -nologo -v q -clp:ErrorsOnly "$root/tests/CaltaNo.Universal.Bindings.Tests.csproj" || { echo "0 passed, 1 failed"; exit 1; }
out="$root/tests/bin/Debug/net48"
mkdir -p "$out/lib" && cp "$root/.run/lib/managed/Microsoft.FlightSimulator.SimConnect.dll" "$out/lib/"

xvfb=""
if [ -z "${DISPLAY:-}" ]; then
  Xvfb -displayfd 9 -screen 0 1280x1024x24 9>"$run/display" >"$run/xvfb.log" 2>&1 &
  xvfb=$!
  while [ ! -s "$run/display" ]; do sleep 0.1; done
  export DISPLAY=":$(cat "$run/display")"
fi

mkfifo "$run/input.fifo"
export LD_LIBRARY_PATH="$root/.run/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export CALTANO_INPUT_FIFO="$run/input.fifo"
export CALTANO_SIM_CONTROL="$run/sim/control"
export CALTANO_SIM_LOG="$run/sim/sim.log"
# The stand-in update server serves the releases the tests drop in its folder.
export CALTANO_TEST_RELEASES="$run/releases"
mkdir -p "$CALTANO_TEST_RELEASES"
python3 "$root/stubs/update_server.py" "$CALTANO_TEST_RELEASES" 18765 2>"$run/update_server.log" &
server=$!
export CALTANO_UPDATE_URL="http://127.0.0.1:18765/module/binding/latest"
export HOME="$run/home" XDG_CONFIG_HOME="$run/home/.config" TERM=xterm

dotnet test --no-build -nologo "$root/tests/CaltaNo.Universal.Bindings.Tests.csproj" 2>&1 | tee "$run/test.log"
status=${PIPESTATUS[0]}
kill "$server" $xvfb 2>/dev/null

summary=$(grep -oE 'Failed: +[0-9]+, Passed: +[0-9]+' "$run/test.log" | tail -n 1)
failed=$(echo "$summary" | grep -oE 'Failed: +[0-9]+' | grep -oE '[0-9]+')
passed=$(echo "$summary" | grep -oE 'Passed: +[0-9]+' | grep -oE '[0-9]+')
[ "$status" -ne 0 ] && [ "${failed:-0}" -eq 0 ] && failed=1
echo "${passed:-0} passed, ${failed:-1} failed"
exit "$status"
