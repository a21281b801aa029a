#!/bin/bash
# Starts this machine's stand-ins (see README): Kerberos KDC (Windows sign-in), the SQL Server
# stand-in on 127.0.0.1:1433, the NAV Online Invoice stand-in on 127.0.0.1:8081 and the SMTP
# debugging server on 127.0.0.1:8025. Writes stubs/run/env.sh for the programs and stubs/stop.sh's pids.
cd "$(dirname "$0")"
STUBS=$PWD
mkdir -p run
bash krb5/setup.sh "$STUBS/run/krb5" > run/krb5.env || { echo "krb5 setup failed"; exit 1; }
{ cat run/krb5.env; echo "export MONO_IOMAP=all"; } > run/env.sh
. run/env.sh
python3 tds/tds_server.py --data "$STUBS/run/tds" > run/tds.log 2>&1 & echo $! > run/tds.pid
python3 nav/nav_server.py > run/nav.log 2>&1 & echo $! > run/nav.pid
python3 -m smtpd -n -c DebuggingServer 127.0.0.1:8025 > run/smtp.log 2>&1 & echo $! > run/smtp.pid
for port in 1433 8081 8025; do
  for i in $(seq 1 100); do
    (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break
    sleep 0.1
  done
done
echo "stand-ins started; . stubs/run/env.sh"
