#!/bin/bash
# Starts the stand-ins (controller on 8443, VPN driver and gateways on 29100) and the program, which gets the options
# given here (e.g. --ui-token secret, or --headless); the stand-ins stop when the program ends.
# Gateway requests: append a command line (e.g. push Office {...}) to state/vpndriver-commands.
# The program trusts the stand-in's test CA for its identity provider (SSL_CERT_FILE).
# CONTROLLER_CONFIG picks the controller stand-in's config (default stubs/controller/controller.example.json).
set -euo pipefail
cd "$(dirname "$0")"
./build.sh
mkdir -p state data
dotnet stubs/controller/bin/Debug/net10.0/controller.dll --port 8443 --state state \
    --config "${CONTROLLER_CONFIG:-stubs/controller/controller.example.json}" &
CONTROLLER=$!
touch state/vpndriver-commands
dotnet stubs/vpndriver/bin/Debug/net10.0/vpndriver.dll --port 29100 \
    --controller-key state/token-signing-public.pem --commands state/vpndriver-commands < /dev/null &
VPNDRIVER=$!
trap 'kill $CONTROLLER $VPNDRIVER 2>/dev/null' EXIT
SSL_CERT_FILE=state/ca.pem dotnet src/bin/Debug/net10.0/Security.dll --data data --vpn-driver localhost:29100 "$@"
