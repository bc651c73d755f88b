#!/usr/bin/env bash
# Builds and starts the program on Linux: the backend stand-in (stubs/Supabase) on 127.0.0.1, the
# browser/OAuth stand-in (stubs/browser) first on PATH, and the window under Xvfb when there is no display.
set -euo pipefail
cd "$(dirname "$0")/.."

bash scripts/setup-linux.sh
dotnet build ZenneLor.slnx -nologo -v q

port=${LTL_STUB_PORT:-54321}
up() { curl -s -o /dev/null "http://127.0.0.1:$port/"; }
# A stand-in already answering on the port (started on its own, see README) is used and left
# running, so its accounts outlive the window; else one is started for this run only.
if ! up; then
  dotnet stubs/Supabase/bin/Debug/net10.0/StubSupabase.dll "$port" &
  stub=$!
  trap 'kill $stub 2>/dev/null || true' EXIT
  trap 'exit 130' INT TERM
  for _ in $(seq 150); do up && break; kill -0 $stub 2>/dev/null || break; sleep 0.2; done
  up || { echo "start-linux: backend stand-in does not answer on port $port" >&2; exit 1; }
fi

export LTL_SUPABASE_URL="http://127.0.0.1:$port" LTL_SUPABASE_KEY=stub-publishable-key
export PATH="$PWD/stubs/browser:$PATH"
# Without an input-method daemon (as under Xvfb) the web view only takes keys with GTK's own one.
export GTK_IM_MODULE=${GTK_IM_MODULE:-gtk-im-context-simple}

run=(dotnet 001_ZenneLor/src/bin/Debug/net10.0/ZenneLor.dll "$@")
if [ -z "${DISPLAY:-}" ]; then
  xvfb-run -a -s "-screen 0 1280x1024x24" "${run[@]}"
else
  "${run[@]}"
fi
