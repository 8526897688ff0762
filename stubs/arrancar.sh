#!/usr/bin/env bash
# Arranque de prueba (no es parte del programa): la terminal en una red propia y cerrada. Dos
# espacios de red unidos por un par veth en 192.168.77.0/24: «terminal» (.20, con puerta de
# enlace .1) y «centrales», con dos centrales de prueba (stubs/Central). La terminal corre con
# Mono en su espacio, en DISPLAY=:99; al cerrarla se quita todo lo que se hizo.
set -e
cd "$(dirname "$0")/.."
bash stubs/entorno.sh
dotnet build src -v q -nologo
dotnet build stubs/Central -v q -nologo
central=stubs/Central/bin/Debug/net48/Central.exe

limpiar() {
  ip netns pids centrales 2>/dev/null | xargs -r kill 2>/dev/null || true
  ip netns del terminal 2>/dev/null || true
  ip netns del centrales 2>/dev/null || true
}
trap limpiar EXIT
limpiar

ip netns add terminal
ip netns add centrales
ip link add veth-terminal netns terminal type veth peer name veth-centrales netns centrales
ip -n terminal addr add 192.168.77.20/24 dev veth-terminal
ip -n centrales addr add 192.168.77.10/24 dev veth-centrales
ip -n centrales addr add 192.168.77.11/24 dev veth-centrales
for espacio in terminal centrales; do
  ip -n $espacio link set lo up
  ip -n $espacio link set veth-$espacio up
done
ip -n terminal route add default via 192.168.77.1

ip netns exec centrales mono $central http://192.168.77.10:8790/ "Farmacia Norte" 2A94 &
ip netns exec centrales mono $central http://192.168.77.11:8791/ "Farmacia Sur" 7B31 &
sleep 2
ip netns exec terminal env DISPLAY=:99 mono src/bin/Debug/net48/WeldeRen.Escritorio.exe
