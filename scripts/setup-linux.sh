#!/usr/bin/env bash
# Installs what the program's Photino window needs on Debian 12 (run as root; safe to run again).
# Photino.Native needs glibc >= 2.38 and GLIBCXX_3.4.31: when the machine has older ones, libc6 and
# libstdc++6 come from the next Debian release (trixie), added from this machine's own apt source and
# pinned low so that nothing else is upgraded from it.
set -euo pipefail

PKGS=(libwebkit2gtk-4.1-0 libnotify4 xvfb xauth curl)
NEXT=trixie

glibc_ok() {
  local v; v=$(getconf GNU_LIBC_VERSION | awk '{print $2}')
  [ "$(printf '%s\n' 2.38 "$v" | sort -V | head -1)" = 2.38 ]
}
libstdcxx_ok() {
  local f; f=$(ldconfig -p | awk '$1=="libstdc++.so.6" {print $NF; exit}')
  [ -n "$f" ] && grep -qa GLIBCXX_3.4.31 "$f"
}
installed() {
  local s; s=$(dpkg-query -W -f='${Status}\n' "$@" 2>/dev/null) || return 1
  ! grep -qv '^install ok installed$' <<<"$s"
}

need_libs=0
glibc_ok && libstdcxx_ok || need_libs=1
if [ $need_libs = 0 ] && installed "${PKGS[@]}"; then
  echo "setup-linux: everything already installed"; exit 0
fi

export DEBIAN_FRONTEND=noninteractive
if [ $need_libs = 1 ]; then
  . /etc/os-release
  cur=${VERSION_CODENAME:?no VERSION_CODENAME in /etc/os-release}
  src=$(grep -ls "^Suites:.*\b$cur\b" /etc/apt/sources.list.d/*.sources | grep -v "/$NEXT.sources" | head -1 || true)
  if [ -n "$src" ]; then
    # Copy the deb822 source, keeping each stanza's main suite only, renamed to the next release.
    awk -v cur="$cur" -v nxt="$NEXT" 'BEGIN { RS=""; ORS="\n\n" }
      { out=""; keep=0; n=split($0, L, "\n")
        for (i=1; i<=n; i++) {
          if (L[i] ~ /^Suites:/) {
            m=split(substr(L[i], 8), S, " "); s=""
            for (j=1; j<=m; j++) if (S[j]==cur) { s=nxt; keep=1 }
            L[i]="Suites: " s
          }
          out=out L[i] (i<n ? "\n" : "")
        }
        if (keep) print out }' "$src" > "/etc/apt/sources.list.d/$NEXT.sources"
  else
    # One-line format in /etc/apt/sources.list.
    sed -nE "s/^(deb(\s+\[[^]]*\])?\s+\S+\s+)$cur(\s)/\1$NEXT\3/p" /etc/apt/sources.list \
      > "/etc/apt/sources.list.d/$NEXT.list"
  fi
  printf 'Package: *\nPin: release n=%s\nPin-Priority: 100\n' "$NEXT" > "/etc/apt/preferences.d/$NEXT-low"
fi

apt-get update
apt-get install -y --no-install-recommends "${PKGS[@]}"
if [ $need_libs = 1 ]; then
  apt-get install -y -t "$NEXT" libc6 libstdc++6
fi
glibc_ok && libstdcxx_ok || { echo "setup-linux: glibc/libstdc++ still too old" >&2; exit 1; }
echo "setup-linux: done ($(getconf GNU_LIBC_VERSION))"
