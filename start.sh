#!/bin/sh
# Starts CloseTheDoor under Mono, with the stand-ins for Windows (see README.md). The Mono runtime runs
# under the program's name, as Windows runs CloseTheDoor.exe, so that the single-instance check finds
# a running copy by its process name.
cd "$(dirname "$0")"
sh stubs/registry.sh || exit 1
sOut=bin/Debug/net48
cp -u "$(readlink -f "$(command -v mono)")" $sOut/CloseTheDoor || exit 1
PATH="$PWD/stubs/bin:$PATH" MONO_IOMAP=all exec $sOut/CloseTheDoor $sOut/CloseTheDoor.exe "$@"
