#!/bin/sh
# Publishes the engine stand-in with NativeAOT for this machine and prints where libbadlands.so is.
# Needs Debian's clang (and zlib1g-dev). Projects that import Badlands.Engine.Native.targets do this themselves.
set -e
here=$(cd "$(dirname "$0")" && pwd)
case "$(uname -m)" in
  x86_64) rid=linux-x64 ;;
  aarch64|arm64) rid=linux-arm64 ;;
  *) echo "no NativeAOT runtime identifier for $(uname -m)" >&2; exit 1 ;;
esac
dotnet publish "$here/Badlands.Engine.csproj" -c Release -r "$rid" -o "$here/bin/native/$rid" \
  --artifacts-path "$here/bin/native-build" -nologo
echo "$here/bin/native/$rid/libbadlands.so"
