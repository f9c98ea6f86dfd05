#!/bin/bash
# Stand-in for DeskMate's update site and download hosts. Usage: start.sh WORK_FOLDER PORT
# Makes a CA and a certificate for the hosts, trusts the CA for Mono only under WORK_FOLDER/config,
# writes update.json for the stand-in setup when WORK_FOLDER/www has none, and serves www.
set -e
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$1/www"
cd "$1"
if [ ! -f ca.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days 30 -subj "/CN=DeskMate stand-in CA" 2>/dev/null
  openssl req -x509 -newkey rsa:2048 -nodes -keyout site.key -out site.pem -days 30 -subj /CN=deskmate.jalvevik.com -CA ca.pem -CAkey ca.key \
    -addext subjectAltName=DNS:deskmate.jalvevik.com,DNS:github.com,DNS:objects.githubusercontent.com,DNS:release-assets.githubusercontent.com 2>/dev/null
  XDG_CONFIG_HOME=$PWD/config cert-sync --user ca.pem >/dev/null
fi
if [ ! -f www/update.json ]; then
  mcs -out:www/setup.exe "$here/Setup.cs" >/dev/null
  echo "{\"version\": \"2.4.1\", \"download\": \"https://deskmate.jalvevik.com/setup.exe\", \"sha256\": \"$(sha256sum www/setup.exe | cut -c1-64)\"}" >www/update.json
fi
exec python3 "$here/site.py" "$2" www site.pem site.key
