#!/usr/bin/env bash
# Makes a test certificate and puts it, with its private key, into Mono's machine store My,
# then prints its thumbprint. Certificates are signed by a test CA in DIR, which is made and
# trusted on first use and named after DIR, so that each run has its own; "self" in place of
# the alternative names makes a self-signed one.
# Usage: certificates.sh DIR NAME SUBJECT [ALTERNATIVE_NAMES|self]
set -euo pipefail
dir=$1 name=$2 subject=$3 alternative=${4:-}
cd "$dir"

if [ ! -f ca.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=Evnefen Test CA $(basename "$dir")" -keyout ca.key -out ca.crt 2>/dev/null
    certmgr -add -c -m Trust ca.crt >/dev/null
fi

if [ "$alternative" = self ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "$subject" -keyout "$name.key" -out "$name.crt" 2>/dev/null
else
    openssl req -newkey rsa:2048 -nodes -subj "$subject" -keyout "$name.key" -out "$name.csr" 2>/dev/null
    [ -z "$alternative" ] || echo "subjectAltName=$alternative" > "$name.ext"
    openssl x509 -req -days 2 -in "$name.csr" -CA ca.crt -CAkey ca.key -CAcreateserial \
        ${alternative:+-extfile "$name.ext"} -out "$name.crt" 2>/dev/null
fi

openssl pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -passout pass: \
    -inkey "$name.key" -in "$name.crt" -out "$name.pfx"
certmgr -add -c -m -p "" My "$name.pfx" >/dev/null
openssl x509 -in "$name.crt" -noout -fingerprint -sha1 | sed 's/.*=//; s/://g'
