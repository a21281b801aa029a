#!/bin/bash
# Stand-in for the Windows domain sign-in, for this machine only: a local Kerberos realm run by
# Debian's MIT krb5-kdc on 127.0.0.1, with the SQL Server service principals (MSSQLSvc/...) and one
# user, so that Mono's SqlClient can log in with "Integrated Security=true" to the TDS stand-in
# (stubs/tds/tds_server.py), which accepts the ticket.
#
# Usage:  eval "$(bash stubs/krb5/setup.sh [RUN_DIR])"
#   RUN_DIR (default stubs/krb5/run, git-ignored) gets the generated krb5.conf, kdc.conf, the KDC
#   database, its log, the service keytab and the user's credential cache.
#   Stdout is only the export lines (KRB5_CONFIG, KRB5_KDC_PROFILE, KRB5CCNAME); messages go to stderr.
# Settings (environment): KRB5_STUB_REALM (QUAMENO.LOCAL), KRB5_STUB_PORT (8088),
#   KRB5_STUB_USER (quameno), KRB5_STUB_PASSWORD (Quameno.2024), TDS_STUB_PORT (1433).
# Stop the KDC: kill "$(cat RUN_DIR/krb5kdc.pid)".
# Needs: apt-get install -y krb5-kdc krb5-admin-server krb5-user
set -euo pipefail

HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
RUN="${1:-$HERE/run}"
mkdir -p "$RUN"
RUN="$(cd "$RUN" && pwd)"
REALM="${KRB5_STUB_REALM:-QUAMENO.LOCAL}"
PORT="${KRB5_STUB_PORT:-8088}"
USERNAME="${KRB5_STUB_USER:-quameno}"
PASSWORD="${KRB5_STUB_PASSWORD:-Quameno.2024}"
SQLPORT="${TDS_STUB_PORT:-1433}"

log() { echo "krb5 stand-in: $*" >&2; }

for p in krb5kdc kdb5_util kadmin.local kinit; do
    command -v "$p" >/dev/null || PATH="$PATH:/usr/sbin:/sbin"
    command -v "$p" >/dev/null || { log "missing $p (apt-get install -y krb5-kdc krb5-admin-server krb5-user)"; exit 1; }
done

fill() {
    sed -e "s|@RUN@|$RUN|g" -e "s|@REALM@|$REALM|g" -e "s|@PORT@|$PORT|g" "$1" > "$2"
}
fill "$HERE/krb5.conf.template" "$RUN/krb5.conf"
fill "$HERE/kdc.conf.template" "$RUN/kdc.conf"
echo "*/admin@$REALM *" > "$RUN/kadm5.acl"

export KRB5_CONFIG="$RUN/krb5.conf"
export KRB5_KDC_PROFILE="$RUN/kdc.conf"
export KRB5CCNAME="FILE:$RUN/krb5cc"

# The KDC database is made once; a later run reuses it.
if [ ! -f "$RUN/principal" ]; then
    log "creating realm $REALM in $RUN"
    kdb5_util create -s -r "$REALM" -P "stand-in-master-$$-$RANDOM" >/dev/null 2>&1
fi

addprinc() {
    kadmin.local -r "$REALM" -q "getprinc $1" 2>/dev/null | grep -q "^Principal:" ||
        kadmin.local -r "$REALM" -q "addprinc $2 $1" >/dev/null 2>&1
}
addprinc "$USERNAME" "-pw $PASSWORD"
kadmin.local -r "$REALM" -q "cpw -pw $PASSWORD $USERNAME" >/dev/null 2>&1
# The service names Mono's SqlClient may ask a ticket for: MSSQLSvc/<host as resolved>[:port].
HOSTS="localhost localhost.localdomain 127.0.0.1 $(hostname) $(hostname -f 2>/dev/null || true)"
for h in $(echo $HOSTS | tr ' ' '\n' | sort -u); do
    addprinc "MSSQLSvc/$h:$SQLPORT" -randkey
    addprinc "MSSQLSvc/$h" -randkey
done
rm -f "$RUN/mssql.keytab"
kadmin.local -r "$REALM" -q "ktadd -k $RUN/mssql.keytab -norandkey MSSQLSvc/localhost:$SQLPORT" >/dev/null 2>&1 || true

# The KDC: started unless the one of this folder still runs.
if [ -f "$RUN/krb5kdc.pid" ] && kill -0 "$(cat "$RUN/krb5kdc.pid")" 2>/dev/null; then
    log "KDC already running (pid $(cat "$RUN/krb5kdc.pid"))"
else
    krb5kdc -r "$REALM" -P "$RUN/krb5kdc.pid"
    for i in $(seq 1 50); do
        (exec 3<>/dev/tcp/127.0.0.1/"$PORT") 2>/dev/null && break
        sleep 0.1
    done
    log "KDC started on 127.0.0.1:$PORT (pid $(cat "$RUN/krb5kdc.pid"))"
fi

echo "$PASSWORD" | kinit "$USERNAME@$REALM" >/dev/null
log "kinit $USERNAME@$REALM done, cache $KRB5CCNAME"

echo "export KRB5_CONFIG=\"$KRB5_CONFIG\""
echo "export KRB5_KDC_PROFILE=\"$KRB5_KDC_PROFILE\""
echo "export KRB5CCNAME=\"$KRB5CCNAME\""
