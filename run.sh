#!/bin/bash
# Starts one program with what it needs from stubs/ (the stand-ins must be running: bash stubs/start.sh).
#   bash run.sh OnlineSzamla -operation:tokenExchangeTest -test:1 -server:localhost -database:Quameno
#   bash run.sh Quameno -server:localhost -database:Quameno -user:1
cd "$(dirname "$0")"
case "$1" in
  OnlineSzamla) EXE=OnlineSzamla/bin/Debug/net48/OnlineSzamla.exe ;;
  Quameno) EXE=Quameno/bin/Debug/net48/Quameno.exe ;;
  *) echo "usage: bash run.sh OnlineSzamla|Quameno -option:value ..."; exit 2 ;;
esac
shift
[ -f stubs/run/env.sh ] && . stubs/run/env.sh
export MONO_IOMAP=all
exec mono "$EXE" "$@"
