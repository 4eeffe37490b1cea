#!/usr/bin/env bash
# Points this machine at the update-site stand-in (needs root): quavotia.com resolves to this
# machine through /etc/hosts, and a self-signed certificate for it is made and trusted by the
# system and by Mono (update-ca-certificates, cert-sync).
set -euo pipefail
cd "$(dirname "$0")"
if [ ! -f quavotia.com.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=quavotia.com \
        -addext subjectAltName=DNS:quavotia.com -keyout quavotia.com.key -out quavotia.com.crt 2>/dev/null
fi
if ! cmp -s quavotia.com.crt /usr/local/share/ca-certificates/quavotia-stand-in.crt; then
    cp quavotia.com.crt /usr/local/share/ca-certificates/quavotia-stand-in.crt
    update-ca-certificates >/dev/null
    cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi
grep -q '[[:space:]]quavotia\.com$' /etc/hosts || echo "127.0.0.1 quavotia.com" >> /etc/hosts
