#!/bin/bash
# Start command for the jobs of package types 6/7 (search, update): builds the program, the
# System.Management stand-in and the device stand-in (stubs/UwpDevice.cs), writes a sample type-6
# package, starts one device stand-in on COM7 and then the program, with what it needs on Mono:
# the pty shim preloaded (stubs/ptyshim.c), the System.Management stand-in on MONO_PATH, the list
# file it reads (PNP_DEVICE_LIST) and, as the current folder, the working folder holding the COM7
# link. The stand-in stops when the program ends.
#
#   bash stubs/start-uwp.sh [DEVICE OPTIONS]
#     options of the stand-in (see the top of stubs/UwpDevice.cs), e.g. --boot-version 1.0050
#   UWP_WORKDIR  working folder (default /tmp/uwp-device): sample.uwpkg, COM7, pnp.txt, COM7.dump
cd "$(dirname "$0")/.." || exit 1
root=$PWD
work=${UWP_WORKDIR:-/tmp/uwp-device}

mkdir -p "$work" || exit 1
dotnet build -v q -nologo src >/dev/null &&
dotnet build -v q -nologo stubs/System.Management >/dev/null &&
mcs -nologo -out:"$work/UwpDevice.exe" stubs/UwpDevice.cs || { echo "build failed" >&2; exit 1; }
gcc -shared -fPIC -O2 -o "$work/libptyshim.so" stubs/ptyshim.c -ldl || exit 1
if [ ! -f "$work/sample.uwpkg" ]; then
    UWP_SAMPLE_PACKAGE=$work/sample.uwpkg dotnet test -v q -nologo tests/Tests.csproj \
        --filter FullyQualifiedName~WriteUwpSamplePackage >/dev/null || { echo "no sample package" >&2; exit 1; }
fi
export PNP_DEVICE_LIST=$work/pnp.txt
: > "$PNP_DEVICE_LIST"
rm -f "$work/COM7.dump"

mono "$work/UwpDevice.exe" --link "$work/COM7" --dump "$work/COM7.dump" "$@" &
device=$!
trap 'kill $device 2>/dev/null; rm -f "$work/COM7"; : > "$PNP_DEVICE_LIST"' EXIT
for i in $(seq 50); do [ -L "$work/COM7" ] && break; sleep 0.1; done
[ -L "$work/COM7" ] || { echo "device stand-in did not start" >&2; exit 1; }
echo "package $work/sample.uwpkg; device COM7 (S/N 123456, 1.0200), dump $work/COM7.dump" >&2

display=()
[ -n "$DISPLAY" ] || display=(xvfb-run -a -s "-screen 0 1024x768x24")
cd "$work" && LD_PRELOAD=$work/libptyshim.so MONO_PATH=$root/stubs/System.Management/bin/Debug/net48 \
    "${display[@]}" mono "$root/src/bin/Debug/net48/WirelessmicrophoneSystemUpdater.exe"
