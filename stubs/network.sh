#!/usr/bin/env bash
# Starts the private-network stand-in (stubs/NetworkStandIn) on 127.0.0.1:443, unless it runs:
# makes the broker's peer names resolve here (/etc/hosts), makes a certificate for them and a CA
# bundle that trusts it (stubs/.run/ca-bundle.pem, for SSL_CERT_FILE). Its log: stubs/.run/network.log
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
run="$here/.run"
mkdir -p "$run"
settings="$here/../Broker.api/appsettings.json"
read -r domain central broker port < <(python3 - "$settings" <<'PY'
import json, sys
c = json.load(open(sys.argv[1]))
s = {x["Key"]: x.get("DefaultValue") for x in c["Settings"]}
print(s["PrivateNetworkDomain"], s["CentralServerId"], s["EndpointId"], c["Hosting"]["LocalPort"])
PY
)
endpoints=$(python3 -c 'import json,sys; print(" ".join(json.load(open(sys.argv[1]))["Endpoints"]))' "$here/NetworkStandIn/appsettings.json")

for id in $central $broker $endpoints; do
  grep -q " $id.$domain\$" /etc/hosts || echo "127.0.0.1 $id.$domain" >> /etc/hosts
done

if [ ! -f "$run/network.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=$domain" \
    -addext "subjectAltName=DNS:*.$domain" -addext "basicConstraints=critical,CA:TRUE" \
    -keyout "$run/network.key" -out "$run/network.crt" 2>/dev/null
fi
cat /etc/ssl/certs/ca-certificates.crt "$run/network.crt" > "$run/ca-bundle.pem"

if curl -s -o /dev/null --cacert "$run/network.crt" "https://$central.$domain/ConnectionTest/Avaliable" -X POST; then
  echo "stand-in already running"; exit 0
fi
pidfile=/tmp/broker-network-standin.pid  # outside the checkout, so that every clone finds it
if [ -f "$pidfile" ]; then  # one of another checkout, with another certificate: ended by its id
  pid=$(cat "$pidfile")
  grep -qa NetworkStandIn.dll "/proc/$pid/cmdline" 2>/dev/null && kill "$pid" || true
  rm -f "$pidfile"
fi
for _ in $(seq 30); do (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null || break; sleep 1; done
dotnet build "$here/NetworkStandIn" -o "$run/bin" -v q -nologo >/dev/null
cd "$run/bin"
SSL_CERT_FILE="$run/ca-bundle.pem" nohup dotnet NetworkStandIn.dll --CentralServerId "$central" --BrokerPort "$port" \
  --CertificateFile "$run/network.crt" --KeyFile "$run/network.key" > "$run/network.log" 2>&1 &
echo $! > "$pidfile"
for _ in $(seq 60); do
  curl -s -o /dev/null --cacert "$run/network.crt" -X POST "https://$central.$domain/ConnectionTest/Avaliable" && { echo "stand-in started"; exit 0; }
  sleep 1
done
echo "stand-in did not start; see $run/network.log"; exit 1
