#!/usr/bin/env bash
# Stand-in for Windows sign-in: runs every command in HKCU\Software\Microsoft\Windows\CurrentVersion\Run
# (where AutoRun writes "<exe>" --tray --startup), read from Mono's registry files, under mono.
set -eu
reg="$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run/values.xml"
[ -f "$reg" ] || { echo "signin: nothing registered to run at sign-in" >&2; exit 0; }
tr '\n' ' ' < "$reg" | grep -o '<value name="[^"]*" *type="string">[^<]*' | sed 's/.*">//; s/&quot;/"/g; s/&amp;/\&/g' |
{
    while IFS= read -r cmd; do
        eval "set -- $cmd"
        echo "signin: mono $*" >&2
        mono "$@" &
    done
    wait
}
