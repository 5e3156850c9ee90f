#!/usr/bin/env bash
# IxleLia on Debian, with the stand-ins of stubs/ (see README.md).
#   bash ixlelia.sh test           installs what is missing, builds, runs the tests
#   bash ixlelia.sh start [ARGS]   builds and starts the program against the stand-ins
set -euo pipefail
cd "$(dirname "$0")"
here=$(pwd)
sudo=""; [ "$(id -u)" = 0 ] || sudo=sudo

missing=""
for package in mono-devel ca-certificates-mono xvfb xauth openssl; do
  dpkg -s "$package" >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
  $sudo apt-get update -qq
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq $missing
fi
export PATH="$here/stubs/WindowsTools/bin/tools:$PATH"

mode=${1:-}; shift || true
case "$mode" in
test)
  # The tests keep the registry and the local application data in a folder of their own.
  MONO_REGISTRY_PATH=$(mktemp -d); XDG_DATA_HOME=$(mktemp -d); export MONO_REGISTRY_PATH XDG_DATA_HOME
  exec xvfb-run -a dotnet test tests/IxleLia.Tests.csproj --logger "console;verbosity=normal"
  ;;
start) ;;
*) echo "usage: bash ixlelia.sh test | start [--api-test|--api-test-auto|--reinstall|--api-tls12]" >&2; exit 2 ;;
esac

dotnet build -nologo -v q src/IxleLia.csproj
dotnet build -nologo -v q stubs/ApiServer/ApiServer.csproj

# A local CA and a certificate for the three API names, trusted by the system and by Mono. Each
# checkout's CA has a name of its own: Mono keeps the CAs of earlier checkouts and picks the issuer by name.
pki="$here/stubs/ApiServer/bin/pki"; mkdir -p "$pki"
if [ ! -f "$pki/server.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=IxleLia stand-in CA $(openssl rand -hex 4)" -keyout "$pki/ca.key" -out "$pki/ca.pem" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=api1.example" -keyout "$pki/server.key" -out "$pki/server.csr" 2>/dev/null
  printf 'subjectAltName=DNS:api1.example,DNS:api2.example,DNS:api3.example\nextendedKeyUsage=serverAuth\n' > "$pki/ext.cnf"
  openssl x509 -req -in "$pki/server.csr" -CA "$pki/ca.pem" -CAkey "$pki/ca.key" -CAcreateserial -days 825 -extfile "$pki/ext.cnf" -out "$pki/server.pem" 2>/dev/null
fi
if ! cmp -s "$pki/ca.pem" /usr/local/share/ca-certificates/ixlelia-stand-in.crt; then
  $sudo cp "$pki/ca.pem" /usr/local/share/ca-certificates/ixlelia-stand-in.crt
  $sudo update-ca-certificates >/dev/null
fi
grep -q "api1.example" /etc/hosts || echo "127.0.0.1 api1.example api2.example api3.example" | $sudo tee -a /etc/hosts >/dev/null

dotnet stubs/ApiServer/bin/Debug/net10.0/ApiServer.dll src/App.config "$pki/server.pem" "$pki/server.key" &
server=$!
xvfb=""
cleanup() { kill "$server" 2>/dev/null || true; [ -z "$xvfb" ] || kill "$xvfb" 2>/dev/null || true; }
trap cleanup EXIT
if [ -z "${DISPLAY:-}" ]; then
  display=:$((90 + RANDOM % 100)); Xvfb "$display" -screen 0 1280x900x24 >/dev/null 2>&1 &
  xvfb=$!; export DISPLAY=$display
fi
for _ in $(seq 50); do (echo > /dev/tcp/127.0.0.1/443) 2>/dev/null && break; sleep 0.2; done

mono src/bin/Debug/net48/IxleLia.exe "$@" || true
# After setup the program restarts itself; wait for that instance too.
while pgrep -f "src/bin/Debug/net48/IxleLia.exe" >/dev/null; do sleep 1; done
