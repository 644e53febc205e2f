#!/bin/sh
# Builds everything and runs all tests inside sandbox.sh.
set -e
cd "$(dirname "$0")"
dotnet build Komado.sln
exec ./sandbox.sh dotnet test Komado.sln --no-build "$@"
