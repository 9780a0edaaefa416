#!/usr/bin/env bash
# Lays out the stand-in Adobe installation under ROOT, where product discovery looks for it when
# the environment variable ProgramFiles(x86) is ROOT.
set -euo pipefail
root=$(realpath -m "${1:?usage: install.sh ROOT}")
here=$(cd "$(dirname "$0")" && pwd)
adobe="$root/Common Files/Adobe"
mkdir -p "$adobe/AMT/config" "$adobe/OOBE/PDApp"
rm -f "$adobe/AMT/config/database.sqlite"
sqlite3 "$adobe/AMT/config/database.sqlite" ".parameter set @root \"'${root//\'/\'\'}'\"" ".read '$here/amt.sql'"
cp "$here"/*.json "$adobe/OOBE/PDApp/"
for product in "Adobe Photoshop 2023" "Adobe Photoshop 2024" "Adobe Photoshop (Beta)"; do
  mkdir -p "$root/Adobe/$product/Support Files"
  : > "$root/Adobe/$product/Support Files/Photoshop.exe"
done
echo "Stand-in Adobe installation laid out under $root"
