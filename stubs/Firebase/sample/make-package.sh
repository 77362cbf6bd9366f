#!/bin/sh
# Builds a writable copy of the cloud stand-ins' sample data in TARGET, packages included:
#   TARGET/firebase/  auth.json, database.json, storage/packages/Machine/1_0_0/machine.zip
#                     (point FIREBASE_STUB_DATA here)
#   TARGET/store/     Machine.zip, Machine.json (point CALRORELAPI_STORE here)
# The zips are made from the text files in asset/; nothing binary is kept in the repository.
# Usage: sh make-package.sh TARGET
set -eu

if [ $# -ne 1 ]; then
    echo "usage: $0 TARGET" >&2
    exit 2
fi
here=$(cd "$(dirname "$0")" && pwd)
target=$1

mkdir -p "$target/firebase/storage/packages/Machine/1_0_0" "$target/store"
cp "$here/auth.json" "$here/database.json" "$target/firebase/"
cp "$here/store/Machine.json" "$target/store/"

# Zip from a scratch copy with the executable bit set, so the entry keeps it.
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
cp "$here/asset/machine.sh" "$work/machine.sh"
chmod 755 "$work/machine.sh"
rm -f "$target/store/Machine.zip"
python3 -m zipfile -c "$target/store/Machine.zip" "$work/machine.sh"
cp "$target/store/Machine.zip" "$target/firebase/storage/packages/Machine/1_0_0/machine.zip"

echo "sample cloud data in $target"
echo "  FIREBASE_STUB_DATA=$target/firebase"
echo "  CALRORELAPI_STORE=$target/store"
