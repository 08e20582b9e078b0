#!/usr/bin/env bash
# Installs what is missing (Mono, gcc), builds the library, its stand-ins, the example and the
# tests, and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v gcc >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete gcc
fi
dotnet build tests/ValtaNix.Tests.csproj -c Release
runner=$(dotnet msbuild tests/ValtaNix.Tests.csproj -getProperty:XunitConsole48Path)
MONO_IOMAP=all mono "${runner//\\//}" tests/bin/Release/net48/ValtaNix.Tests.dll -noshadow
