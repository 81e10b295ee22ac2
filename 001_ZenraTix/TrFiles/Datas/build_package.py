#!/usr/bin/env python3
"""Rebuild zenratix.db (schema 0 seed) from v0_seed.sql and write zenratix.schema.manifest.json for v1..v9."""
import hashlib, json, os, sqlite3

HERE = os.path.dirname(os.path.abspath(__file__))
DB, TARGET = "zenratix.db", 9
STEPS = ["v1_chatset_archive.sql", "v2_mass_send.sql", "v3_activity.sql", "v4_mass_send_manual_pause.sql",
         "v5_follow_up_reminder.sql", "v6_comment_platform_identity.sql", "v7_lead_and_local_reply.sql",
         "v8_local_reply_share.sql", "v9_lead_capture.sql"]


def sha256(name):
    with open(os.path.join(HERE, name), "rb") as f:
        return hashlib.sha256(f.read()).hexdigest().upper()


seed = os.path.join(HERE, DB)
if os.path.exists(seed):
    os.remove(seed)
con = sqlite3.connect(seed, isolation_level=None)
with open(os.path.join(HERE, "v0_seed.sql"), encoding="utf-8") as f:
    con.executescript(f.read())
con.execute("PRAGMA user_version = 0")
con.execute("VACUUM")
con.close()

manifest = {"formatVersion": 1, "databaseFile": DB, "seedSha256": sha256(DB), "seedSchemaVersion": 0,
            "targetSchemaVersion": TARGET,
            "migrations": [{"fromVersion": i, "toVersion": i + 1, "sqlFile": name, "sha256": sha256(name)}
                           for i, name in enumerate(STEPS)]}
assert len(manifest["migrations"]) == TARGET
with open(os.path.join(HERE, "zenratix.schema.manifest.json"), "w", encoding="utf-8", newline="\n") as f:
    f.write(json.dumps(manifest, indent=2) + "\n")
