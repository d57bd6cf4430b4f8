#!/usr/bin/python3
"""Stand-in tray host (Debian serves no small StatusNotifier host). `trayhost.py serve` owns
org.kde.StatusNotifierWatcher on the session bus with a host registered, and takes the items that
register. As a panel would, on request it lists a tray item's menu (`trayhost.py menu`, through
com.canonical.dbusmenu GetLayout), clicks a menu entry by its label (`trayhost.py click LABEL`,
Event "clicked") or activates the icon (`trayhost.py activate`)."""
import sys
import time

import dbus
import dbus.service

WATCHER = "org.kde.StatusNotifierWatcher"


class Watcher(dbus.service.Object):
    def __init__(self, bus):
        self.items = []
        super().__init__(dbus.service.BusName(WATCHER, bus), "/StatusNotifierWatcher")

    @dbus.service.method(WATCHER, in_signature="s", sender_keyword="sender")
    def RegisterStatusNotifierItem(self, service, sender=None):
        item = f"{sender}{service}" if service.startswith("/") else f"{service}/StatusNotifierItem"
        if item not in self.items:
            self.items.append(item)
        self.StatusNotifierItemRegistered(item)

    @dbus.service.method(WATCHER, in_signature="s")
    def RegisterStatusNotifierHost(self, service):
        pass

    @dbus.service.signal(WATCHER, signature="s")
    def StatusNotifierItemRegistered(self, item):
        pass

    @dbus.service.method(dbus.PROPERTIES_IFACE, in_signature="ss", out_signature="v")
    def Get(self, interface, name):
        return self.GetAll(interface)[name]

    @dbus.service.method(dbus.PROPERTIES_IFACE, in_signature="s", out_signature="a{sv}")
    def GetAll(self, interface):
        return {"IsStatusNotifierHostRegistered": dbus.Boolean(True),
                "RegisteredStatusNotifierItems": dbus.Array(self.items, signature="s"),
                "ProtocolVersion": dbus.Int32(0)}


def item(bus):
    watcher = bus.get_object(WATCHER, "/StatusNotifierWatcher")
    items = watcher.Get(WATCHER, "RegisteredStatusNotifierItems", dbus_interface=dbus.PROPERTIES_IFACE)
    if not items:
        sys.exit("no tray item is registered")
    name, _, path = str(items[-1]).partition("/")
    return name, "/" + path


def menu(bus):
    name, path = item(bus)
    props = bus.get_object(name, path).GetAll("org.kde.StatusNotifierItem", dbus_interface=dbus.PROPERTIES_IFACE)
    menu_object = bus.get_object(name, props["Menu"])
    _, layout = menu_object.GetLayout(0, -1, dbus.Array([], signature="s"), dbus_interface="com.canonical.dbusmenu")
    return menu_object, [(depth, int(layout_id), dict(p)) for depth, p, layout_id in
                         ((d, p, l[0]) for d, p, l in walk(layout))]


def walk(layout, depth=0):
    yield depth, layout[1], layout
    for child in layout[2]:
        yield from walk(child, depth + 1)


def main(argv):
    if argv[:1] == ["serve"]:
        from dbus.mainloop.glib import DBusGMainLoop
        from gi.repository import GLib
        DBusGMainLoop(set_as_default=True)
        watcher = Watcher(dbus.SessionBus())
        GLib.MainLoop().run()
        return watcher
    bus = dbus.SessionBus()
    if argv[:1] == ["activate"]:
        name, path = item(bus)
        bus.get_object(name, path).Activate(0, 0, dbus_interface="org.kde.StatusNotifierItem")
    elif argv[:1] == ["menu"]:
        for depth, _, props in menu(bus)[1][1:]:
            label = str(props.get("label", "-" if props.get("type") == "separator" else ""))
            flags = [] if props.get("enabled", True) else ["disabled"]
            flags += ["hidden"] if not props.get("visible", True) else []
            flags += ["checked"] if props.get("toggle-state", 0) == 1 else []
            print("  " * (depth - 1) + label + (f"  [{', '.join(flags)}]" if flags else ""))
    elif argv[:1] == ["click"] and len(argv) == 2:
        menu_object, rows = menu(bus)
        match = [row_id for _, row_id, props in rows if str(props.get("label", "")).replace("_", "") == argv[1]]
        if not match:
            sys.exit(f"no menu entry {argv[1]!r}")
        menu_object.Event(match[0], "clicked", dbus.Int32(0, variant_level=1), dbus.UInt32(int(time.time())),
                          dbus_interface="com.canonical.dbusmenu")
    else:
        sys.exit(__doc__)
    return None


if __name__ == "__main__":
    main(sys.argv[1:])
