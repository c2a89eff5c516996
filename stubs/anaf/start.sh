#!/usr/bin/env bash
# Sets this machine up for the ANAF stand-in (test CA and certificates, Mono's stores, /etc/hosts)
# and starts it in the background. Run from the repo root.
set -euo pipefail
here=stubs/anaf
dir="$HOME/.anaf-stub"
if [ ! -f "$dir/other.crt" ]; then
  mkdir -p "$dir" && cd "$dir"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Test CERTSIGN CA" -keyout ca.key -out ca.crt
  for name in server client; do
    openssl req -newkey rsa:2048 -nodes -subj "/CN=$name" -keyout $name.key -out $name.csr
    openssl x509 -req -in $name.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 -out $name.crt \
      -extfile <(echo "subjectAltName=DNS:logincert.anaf.ro,DNS:www.anaf.ro,DNS:localhost")
  done
  openssl pkcs12 -export -in server.crt -inkey server.key -out server.pfx -passout pass:test
  openssl pkcs12 -export -in client.crt -inkey client.key -out client.pfx -passout pass:test \
    -macalg sha1 -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=Other CA" -keyout other.key -out other.crt
  cert-sync --user ca.crt
  certmgr -importKey -c -p test My client.pfx
  certmgr -add -c My client.crt
  certmgr -add -c My other.crt
  ln -sfn My "$HOME/.config/.mono/certs/MY"
  cd - >/dev/null
fi
grep -q logincert.anaf.ro /etc/hosts || echo "127.0.0.1 logincert.anaf.ro www.anaf.ro" >> /etc/hosts
[ -f $here/stub.pid ] && kill "$(cat $here/stub.pid)" 2>/dev/null && sleep 1
dotnet build $here -v q -nologo
setsid dotnet $here/bin/Debug/net10.0/AnafStub.dll --Pfx="$dir/server.pfx" --PfxPassword=test \
  > $here/stub.log 2>&1 < /dev/null & echo $! > $here/stub.pid
for i in $(seq 30); do
  curl -sf --cacert "$dir/ca.crt" https://logincert.anaf.ro/ >/dev/null && exit 0
  sleep 1
done
cat $here/stub.log; exit 1
