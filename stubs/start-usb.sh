#!/bin/bash
# Start command for the USB jobs (search, TX/RX update): builds the program and the stand-ins,
# starts N USB device stand-ins (stubs/UsbDevice) on COM5, COM6, ... and then the program, with
# what it needs on Mono: the pty shim preloaded (stubs/ptyshim.c), the System.Management stand-in
# on MONO_PATH, the list file it reads (PNP_DEVICE_LIST) and, as the current folder, the working
# folder holding the COMn links. The stand-ins stop when the program ends.
#
#   bash stubs/start-usb.sh [N] [OPTIONS]
#     N        number of devices (default 2): COM5, COM6, ...; serials 100001, 100002, ...
#     OPTIONS  device options added to every device (see the top of stubs/UsbDevice/UsbDevice.cs),
#              e.g. version=1.05,pid=9001 (defaults: version 1.00, PID_9001, destination 01)
#   USB_WORKDIR  working folder (default /tmp/usb-devices); the dumps go to its dump/ folder
#   USB_TRACE=1  the stand-ins print every command on standard error
cd "$(dirname "$0")/.." || exit 1
root=$PWD
n=${1:-2}
options=${2:+,$2}
work=${USB_WORKDIR:-/tmp/usb-devices}

dotnet build -v q -nologo src >/dev/null &&
dotnet build -v q -nologo stubs/System.Management >/dev/null &&
dotnet build -v q -nologo stubs/UsbDevice >/dev/null || { echo "build failed" >&2; exit 1; }
mkdir -p "$work" && rm -rf "$work/dump" || exit 1
gcc -shared -fPIC -O2 -o "$work/libptyshim.so" stubs/ptyshim.c -ldl || exit 1
export PNP_DEVICE_LIST=$work/pnp.txt
: > "$PNP_DEVICE_LIST"

devices=()
for ((i = 0; i < n; i++)); do devices+=("COM$((5 + i)),serial=$((100001 + i))$options"); done
coproc DEV { exec mono "$root/stubs/UsbDevice/bin/Debug/net48/UsbDevice.exe" ${USB_TRACE:+--trace} \
    --dir "$work" --dump "$work/dump" "${devices[@]}"; }
read -r ready <&"${DEV[0]}"
[ "$ready" = ready ] || { echo "device stand-ins did not start" >&2; exit 1; }
echo "devices: ${devices[*]}; links, list and dumps in $work" >&2

display=()
[ -n "$DISPLAY" ] || display=(xvfb-run -a -s "-screen 0 1024x768x24")
(cd "$work" && LD_PRELOAD=$work/libptyshim.so MONO_PATH=$root/stubs/System.Management/bin/Debug/net48 \
    "${display[@]}" mono "$root/src/bin/Debug/net48/WirelessmicrophoneSystemUpdater.exe")
rc=$?
[ -n "${DEV[1]}" ] && eval "exec ${DEV[1]}>&-"
wait "$DEV_PID"
exit $rc
