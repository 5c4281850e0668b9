#!/usr/bin/env bash
# ./start.sh                           the window program, with the stand-ins from stubs/
# ./start.sh console [bindings.json]   the console program (default: src/App/bindings.json)
set -euo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
run="$root/.run"
mkdir -p "$run"

build() {
  local out
  out=$(dotnet build -nologo -v q "$1" 2>&1) || { echo "$out"; exit 1; }
}

if [ "${1:-}" = console ]; then
  shift
  build "$root/src/App/CaltaNo.Universal.Bindings.App.csproj"
  exec mono "$root/src/App/bin/Debug/net48/CaltaNo.Universal.Bindings.App.exe" "${@:-$root/src/App/bindings.json}"
fi

build "$root/src/CaltaNo.Universal.Bindings.csproj"
"$root/stubs/build.sh" "$run/lib"
app="$root/src/bin/Debug/net48"
mkdir -p "$app/lib" "$run/sim" "$run/releases"
cp "$run/lib/managed/Microsoft.FlightSimulator.SimConnect.dll" "$app/lib/"

pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
if [ -z "${DISPLAY:-}" ]; then
  rm -f "$run/display"
  Xvfb -displayfd 9 -screen 0 1280x1024x24 9>"$run/display" >"$run/xvfb.log" 2>&1 &
  pids+=($!)
  while [ ! -s "$run/display" ]; do sleep 0.1; done
  export DISPLAY=":$(cat "$run/display")"
  echo "No DISPLAY was set: started Xvfb on $DISPLAY (screenshot: import -display $DISPLAY -window root shot.png)"
fi

fifo="$run/input.fifo"
[ -p "$fifo" ] || { rm -f "$fifo"; mkfifo "$fifo"; }
port="${CALTANO_UPDATE_PORT:-8765}"
python3 "$root/stubs/update_server.py" "$run/releases" "$port" 2>"$run/update_server.log" &
pids+=($!)

export LD_LIBRARY_PATH="$run/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export CALTANO_INPUT_FIFO="$fifo"
export CALTANO_SIM_CONTROL="$run/sim/control"
export CALTANO_SIM_LOG="$run/sim/sim.log"
export CALTANO_UPDATE_URL="http://127.0.0.1:$port/module/binding/latest"

cat <<INFO
Stand-in keyboard and joysticks: write lines to $fifo
  echo "key F10 down" > $fifo ; echo "key F10 up" > $fifo      (A-Z, 0-9, F1-F24, SPACE, ENTER, ESC, TAB, arrows)
  echo "joy 044F:B10A 3 7" > $fifo   joystick VID:PID now has buttons 3 and 7 down
  echo "joy 044F:B10A" > $fifo       all its buttons released
Stand-in simulator:
  start or change aircraft:  echo "LEARJET 35A Caltano" > $CALTANO_SIM_CONTROL
  stop:                      rm $CALTANO_SIM_CONTROL
  written variables:         $CALTANO_SIM_LOG
Stand-in update server: $CALTANO_UPDATE_URL
  drop a release here:       $run/releases/CaltaNo.Universal.Bindings.<version>.zip (checked at start and every 5 minutes)
Settings: ${XDG_CONFIG_HOME:-$HOME/.config}/CaltaNo/UniversalBindings/settings.json
INFO

mono "$app/CaltaNo.Universal.Bindings.exe"
