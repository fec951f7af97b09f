#!/usr/bin/env bash
# Stand-in for Explorer's right-click menu on a folder: reads the command registered under
# HKCU\Software\Classes\Directory\shell from Mono's registry files and runs it under mono,
# with the folder in place of %1.   Use: stubs/explorer-menu.sh FOLDER
set -eu
folder=$(cd "${1:?folder}" && pwd)
found=
for f in "$HOME"/.mono/registry/CurrentUser/software/classes/directory/shell/*/command/values.xml; do
    [ -f "$f" ] || continue
    cmd=$(tr '\n' ' ' < "$f" | grep -o '<value name="" *type="string">[^<]*' | sed 's/.*">//; s/&quot;/"/g; s/&amp;/\&/g')
    eval "set -- $cmd"
    args=()
    for a in "$@"; do args+=("${a//%1/$folder}"); done
    found=1
    mono "${args[@]}"
done
[ -n "$found" ] || { echo "explorer-menu: no menu entry is registered" >&2; exit 1; }
