#!/bin/bash
# Stops the stand-ins started by stubs/start.sh.
cd "$(dirname "$0")/run" 2>/dev/null || exit 0
for f in *.pid krb5/krb5kdc.pid; do [ -f "$f" ] && kill "$(cat "$f")" 2>/dev/null; rm -f "$f"; done
exit 0
