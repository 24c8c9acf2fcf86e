#!/usr/bin/env bash
# Stand-in for a user's A1 certificate: puts a self-signed test certificate with its RSA key and
# the fixed serial number 1A2B3C4D5E6F7081 into the current user's "My" store of Mono
# (~/.config/.mono). A second run adds nothing. Needs openssl and Mono's certmgr.
set -eu
SERIAL=1A2B3C4D5E6F7081
# certmgr lists the serial's bytes in reverse order.
if certmgr -list -c My 2>/dev/null | grep -qi "Serial Number: *$(echo $SERIAL | fold -w2 | tac | tr -d '\n')$"; then
  exit 0
fi
vDir=$(mktemp -d)
trap 'rm -rf "$vDir"' EXIT
openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 7300 -set_serial "0x$SERIAL" \
  -subj "/CN=MiraRio Teste/O=MiraRio" -keyout "$vDir/key.pem" -out "$vDir/cert.pem" 2>/dev/null
# Mono reads PKCS#12 files only with the legacy PBE-SHA1-3DES encryption.
openssl pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -passout pass:teste \
  -inkey "$vDir/key.pem" -in "$vDir/cert.pem" -out "$vDir/teste.pfx"
certmgr -add -c -p teste My "$vDir/teste.pfx" >/dev/null
certmgr -importKey -p teste My "$vDir/teste.pfx" >/dev/null
