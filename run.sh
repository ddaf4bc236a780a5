#!/usr/bin/env bash
# bash run.sh start | test
#   start: starts the network stand-in, then the broker (Broker.api) in the foreground.
#   test:  starts the network stand-in, then builds everything and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/network.sh
export SSL_CERT_FILE="$PWD/stubs/.run/ca-bundle.pem"
case "${1:-}" in
  start)
    dotnet build Broker.api -o Broker.api/bin/run -nologo -v q
    cd Broker.api/bin/run && exec dotnet Broker.api.dll ;;
  test)
    dotnet test Broker.sln -nologo ;;
  *)
    echo "usage: bash run.sh start|test"; exit 2 ;;
esac
