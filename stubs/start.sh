#!/bin/bash
# Starts this machine's stand-ins (see README): the Kerberos KDC (Windows sign-in) with a ticket,
# the SQL Server stand-in on 127.0.0.1:1433 (database files in stubs/run/tds; the Quameno
# database is made from Kozos/Database/Quameno.sql when missing), the NAV Online Invoice
# stand-in on 127.0.0.1:8081 and the SMTP debugging server on 127.0.0.1:8025; with no DISPLAY, one
# Xvfb display for the programs and the processes they start (it outlives them).
# Writes stubs/run/env.sh (what the programs need in their environment); stubs/stop.sh stops all.
cd "$(dirname "$0")"
STUBS=$PWD
mkdir -p run/tds
bash krb5/setup.sh "$STUBS/run/krb5" > run/env.sh || { echo "krb5 setup failed"; exit 1; }
echo "export MONO_IOMAP=all MONO_THREADS_SUSPEND=hybrid" >> run/env.sh
if [ -z "${DISPLAY:-}" ]; then
  rm -f run/xvfb.display
  Xvfb -displayfd 3 -screen 0 1280x1024x24 -nolisten tcp 3> run/xvfb.display > run/xvfb.log 2>&1 & echo $! > run/xvfb.pid
  for i in $(seq 1 100); do [ -s run/xvfb.display ] && break; sleep 0.1; done
  echo "export DISPLAY=:$(cat run/xvfb.display)" >> run/env.sh
fi
. run/env.sh
[ -f run/tds/Quameno.db ] || python3 tds/tds_server.py --data "$STUBS/run/tds" --load Quameno ../Kozos/Database/Quameno.sql > run/load.log 2>&1
python3 tds/tds_server.py --data "$STUBS/run/tds" > run/tds.log 2>&1 & echo $! > run/tds.pid
python3 nav/navstub.py 8081 > run/nav.log 2>&1 & echo $! > run/nav.pid
python3 -u -m smtpd -n -c DebuggingServer 127.0.0.1:8025 > run/smtp.log 2>&1 & echo $! > run/smtp.pid
for port in 1433 8081 8025; do
  for i in $(seq 1 100); do
    (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break
    sleep 0.1
  done
done
echo "stand-ins started; their environment: . stubs/run/env.sh"
