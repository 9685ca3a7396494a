#!/bin/bash
# Network stand-in (not part of the program): two network namespaces made for this run, joined by
# a veth pair, so the program's Ethernet search (its network-card loop skips loopback and
# broadcasts on every other card) never reaches the machine's own interfaces. Needs root.
#
#   bash stubs/wsu-netns.sh [--device "EtherDevice options"] [--] command...
#
# Builds the device stand-in (stubs/EtherDevice) outside, creates namespace wsuu<pid> (program
# side) and wsud<pid> (device side), starts the stand-in in the device side when --device is
# given, runs the command in the program side and removes everything afterwards. Addresses, on
# the veth only: 10.77.0.0/31 <-> 10.77.0.1/31, whose computed "broadcast" is the peer (the search
# finds the device there), and 10.77.1.1/24 <-> 10.77.1.2/24, a network with host addresses
# between its network and broadcast addresses (the manual Check accepts the device there). The
# command gets WSU_DEVNS (device namespace), WSU_DEVICE_EXE, WSU_DEVICE_IP (search),
# WSU_DEVICE_IP2 (Check) and WSU_VETH (its own veth), so tests can start stand-ins of their own.
cd "$(dirname "$0")/.."
device=""
if [ "$1" = "--device" ]; then device=$2; shift 2; fi
[ "$1" = "--" ] && shift
[ $# -gt 0 ] || { echo "usage: $0 [--device \"options\"] [--] command..." >&2; exit 2; }

dotnet build stubs/EtherDevice/EtherDevice.csproj -nologo -v q 2>&1 | grep -E "error|rror\(s\)" | grep -v "0 Error" >&2
exe=$PWD/stubs/EtherDevice/bin/Debug/net48/EtherDevice.exe
[ -f "$exe" ] || { echo "device stand-in not built" >&2; exit 1; }

upd=wsuu$$ dev=wsud$$
cleanup() {
    [ -n "$devpid" ] && kill "$devpid" 2>/dev/null && wait "$devpid" 2>/dev/null
    ip netns pids $dev 2>/dev/null | xargs -r kill 2>/dev/null
    ip netns del $upd 2>/dev/null
    ip netns del $dev 2>/dev/null
}
trap cleanup EXIT
trap 'exit 130' INT TERM
ip netns add $upd && ip netns add $dev || exit 1
ip link add ${upd}v type veth peer name ${dev}v || exit 1
ip link set ${upd}v netns $upd && ip link set ${dev}v netns $dev || exit 1
ip netns exec $upd sh -c "ip link set lo up && ip addr add 10.77.0.0/31 dev ${upd}v && ip addr add 10.77.1.1/24 dev ${upd}v && ip link set ${upd}v up" || exit 1
ip netns exec $dev sh -c "ip link set lo up && ip addr add 10.77.0.1/31 dev ${dev}v && ip addr add 10.77.1.2/24 dev ${dev}v && ip link set ${dev}v up" || exit 1

if [ -n "$device" ]; then
    fifo=$(mktemp -u) && mkfifo "$fifo"
    eval "ip netns exec $dev mono \"$exe\" $device" > "$fifo" &
    devpid=$!
    read -t 20 line < "$fifo"; rm -f "$fifo"
    [ "$line" = "ready" ] || { echo "device stand-in did not start" >&2; exit 1; }
fi

ip netns exec $upd env WSU_DEVNS=$dev WSU_VETH=${upd}v WSU_DEVICE_EXE="$exe" WSU_DEVICE_IP=10.77.0.1 WSU_DEVICE_IP2=10.77.1.2 "$@"
