#!/bin/bash
# Builds the client core, the native stand-ins and the other stand-ins; `./build.sh test` also runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
[ -f stubs/native/Makefile ] && make -s -C stubs/native
dotnet build src/Security.csproj -v q -nologo
for p in stubs/*/*.csproj; do [ -f "$p" ] && dotnet build "$p" -v q -nologo; done
if [ "${1:-}" = test ]; then
    dotnet test tests/Security.Tests -v q -nologo -clp:ErrorsOnly --logger "console;verbosity=minimal"
fi
