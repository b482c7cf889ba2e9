#!/bin/sh
# Starts CloseTheDoor under Mono, with the stand-ins for Windows (see README.md).
cd "$(dirname "$0")"
sh stubs/registry.sh || exit 1
PATH="$PWD/stubs/bin:$PATH" MONO_IOMAP=all exec mono bin/Debug/net48/CloseTheDoor.exe "$@"
