#!/usr/bin/env bash
# Installs what the build and the 32-bit runtime need (as root): Mono and gcc's 32-bit support
# from Debian, and i386 mono-sgen with its native libraries in the git-ignored .runtime/, with
# a copy of Mono's config that points there. A second run skips what is already there.
set -euo pipefail
rt="$(cd "$(dirname "$0")/.." && pwd)/.runtime"
if ! command -v mono >/dev/null || [ ! -e /usr/lib32/libc.so ] || [ ! -e /lib/ld-linux.so.2 ]; then
    export DEBIAN_FRONTEND=noninteractive
    dpkg --add-architecture i386
    apt-get update -q
    apt-get install -y -q --no-install-recommends mono-runtime mono-devel libmono-system-xml-linq4.0-cil \
        gcc-multilib libc6:i386 zlib1g:i386 libgssapi-krb5-2:i386
fi
if [ ! -x "$rt/usr/bin/mono-sgen" ] || [ ! -e "$rt/usr/lib/libmono-native.so" ]; then
    tmp=$(mktemp -d)
    (cd "$tmp" && apt-get download -q mono-runtime-sgen:i386 mono-runtime-common:i386)
    for package in "$tmp"/*.deb; do
        dpkg -x "$package" "$rt"
    done
    rm -rf "$tmp"
fi
sed "s|\$mono_libdir|$rt/usr/lib|g" /etc/mono/config > "$rt/config"
