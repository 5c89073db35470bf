# Stand-in for the Windows host's network state that powershell.exe, route and netsh (the
# stand-ins beside this file) read and change: adapters with their IPv6 binding, the IPv4
# route table, firewall rules, interface addresses and DNS. It lives in
# $NORVADEX_HOST_DIR/host.json; each request is recorded in $NORVADEX_HOST_DIR/host.log.
# Routes on an interface that is gone are dropped, as Windows does.
# With no host.json yet, the host is taken from this machine: its network adapters and its
# default routes.
import json
import os
import socket
import struct

DIR = os.environ.get("NORVADEX_HOST_DIR") or "/tmp/norvadex-host"
STATE = os.path.join(DIR, "host.json")


def log(program, text):
    os.makedirs(DIR, exist_ok=True)
    with open(os.path.join(DIR, "host.log"), "a", encoding="utf-8") as f:
        f.write(f"{program}: {text}\n")


def _from_this_machine():
    adapters, index = [], {}
    for name in sorted(os.listdir("/sys/class/net")):
        if not os.path.exists(f"/sys/class/net/{name}/device"):
            continue  # loopback and other virtual interfaces are no physical adapters
        with open(f"/sys/class/net/{name}/ifindex") as f:
            index[name] = int(f.read())
        try:
            with open(f"/proc/sys/net/ipv6/conf/{name}/disable_ipv6") as f:
                ipv6 = f.read().strip() == "0"
        except OSError:
            ipv6 = False
        adapters.append({"Name": name, "ifIndex": index[name], "Ipv6Enabled": ipv6})
    routes = []
    with open("/proc/net/route") as f:
        for line in f.readlines()[1:]:
            iface, dest, gateway, _, _, _, metric, mask = line.split()[:8]
            if int(dest, 16) == 0 and int(mask, 16) == 0 and iface in index:
                routes.append({"Destination": "0.0.0.0", "Mask": "0.0.0.0",
                               "Gateway": socket.inet_ntoa(struct.pack("<I", int(gateway, 16))),
                               "Metric": int(metric), "ifIndex": index[iface]})
    return {"Adapters": adapters, "Routes": routes, "FirewallRules": [], "Addresses": {}, "Dns": {}}


def load():
    if not os.path.exists(STATE):
        state = _from_this_machine()
    else:
        with open(STATE, encoding="utf-8") as f:
            state = json.load(f)
    # Routes bound to an interface go with it: a WireGuard adapter the wireguard.dll stand-in
    # has removed takes its routes along.
    interfaces = {a["ifIndex"] for a in state["Adapters"]} | set(wireguard_adapters(index=True))
    state["Routes"] = [r for r in state["Routes"] if r["ifIndex"] in interfaces]
    return state


def wireguard_adapters(index=False):
    # The WireGuard adapters the wireguard.dll stand-in keeps: their names, or their ifIndex.
    try:
        with open(os.path.join(DIR, "wireguard-adapters")) as f:
            return [int(line.split()[0]) if index else line.split(maxsplit=3)[3].strip() for line in f if line.strip()]
    except OSError:
        return []


def save(state):
    os.makedirs(DIR, exist_ok=True)
    with open(STATE, "w", encoding="utf-8") as f:
        json.dump(state, f, indent=1)
