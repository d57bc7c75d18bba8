#!/bin/sh
# Makes routes.db (copied beside the executable) from routes.sql.
# Usage: sh src/Data/make-routes-db.sh   (needs python3)
set -e
cd "$(dirname "$0")"
rm -f routes.db.tmp
python3 - <<'PY'
import sqlite3
db = sqlite3.connect("routes.db.tmp")
db.executescript(open("routes.sql", encoding="utf-8").read())
db.commit()
assert db.execute("PRAGMA integrity_check").fetchone()[0] == "ok"
assert not db.execute("PRAGMA foreign_key_check").fetchall()
db.execute("VACUUM")
db.close()
PY
mv routes.db.tmp routes.db
echo "routes.db written"
