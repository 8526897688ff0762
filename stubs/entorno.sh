#!/usr/bin/env bash
# Entorno de prueba (no es parte del programa): Mono, Xvfb en :99 y CUPS con las colas
# «Tickets» y «Hojas», que aquí hacen de las impresoras de Windows. Se puede correr varias veces.
set -e
paquetes="mono-devel libgdiplus xvfb cups fonts-dejavu-core"
faltan=$(for p in $paquetes; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$faltan" ]; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q $faltan
fi
if ! pgrep -x Xvfb >/dev/null; then
  Xvfb :99 -screen 0 1280x800x24 >/dev/null 2>&1 &
  sleep 1
fi
if ! pgrep -x cupsd >/dev/null; then
  cupsd
  until lpstat -r 2>/dev/null | grep -q "is running"; do sleep 0.2; done
fi
for cola in Tickets Hojas; do
  lpstat -p "$cola" >/dev/null 2>&1 || lpadmin -p "$cola" -E -v file:///dev/null
done
