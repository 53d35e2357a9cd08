"""Stand-in for a DAPLink CMSIS-DAP probe: one USB device on umockdev, answering libusb's usbdevfs calls and
CMSIS-DAP commands. /usr/bin/python3 stubs/probe.py COMMAND ARGS... runs COMMAND with it, exits with its code."""
import errno
import os
import struct
import subprocess
import sys

import gi

gi.require_version('UMockdev', '1.0')
from gi.repository import UMockdev

STRINGS = ['ARM', 'DAPLink CMSIS-DAP', '0240000034544e45', 'CMSIS-DAP v2', 'CMSIS-DAP v1', 'USB Mass Storage']
DAP_INFO = {1: STRINGS[0], 2: STRINGS[1], 3: STRINGS[2], 4: '2.1.0', 0xFF: '\x40\x00'}


def interface(number, usb_class, string, transfer_type, endpoints):
    return bytes([9, 4, number, 0, len(endpoints), usb_class, 0, 0, string]) + \
        b''.join(bytes([7, 5, address, transfer_type, 64, 0, 1]) for address in endpoints)


interfaces = interface(0, 0xFF, 4, 2, [0x01, 0x81]) + interface(1, 3, 5, 3, [0x82, 0x02]) + \
    interface(2, 8, 6, 2, [0x83, 0x03])
descriptors = bytes([18, 1, 0, 2, 0, 0, 0, 64, 0x28, 0x0D, 0x04, 0x02, 0, 0x10, 1, 2, 3, 1]) + \
    struct.pack('<BBHBBBBB', 9, 2, 9 + len(interfaces), 3, 1, 0, 0x80, 50) + interfaces


def answer(command):
    """A CMSIS-DAP probe's response to one command: DAP_Info, else DAP_Invalid."""
    if command[:1] == b'\x00' and len(command) > 1:
        data = DAP_INFO.get(command[1], '').encode('latin-1')
        return bytes([0, len(data)]) + data
    return b'\xFF'


def control(setup):
    """Data for a control request: GET_DESCRIPTOR of a string; None (a stall) for any other."""
    request_type, request, value, index, length = struct.unpack('<BBHHH', setup)
    if (request_type, request, value >> 8) != (0x80, 6, 3):
        return None
    if value & 0xFF == 0:
        return b'\x04\x03\x09\x04'[:length]
    text = STRINGS[(value & 0xFF) - 1].encode('utf-16-le')
    return (bytes([2 + len(text), 3]) + text)[:length]


replies = {}  # IN endpoint -> responses not yet read
waiting = []  # IN URBs with no data yet: (endpoint, urb, buffer)
reapable = []  # completed URBs: (urb, buffer, status, offset of the data in the buffer, data)


def serve():
    for item in list(waiting):
        if replies.get(item[0]):
            waiting.remove(item)
            reapable.append(item[1:] + (0, 0, replies[item[0]].pop(0)))


def handle(handler, client):
    request, argument = client.get_request(), client.get_arg()
    if request == 0x8038550A:  # SUBMITURB
        urb = argument.resolve(0, 56)
        urb_type, endpoint, _, _, _, length = struct.unpack('<BB2xiI4xQi', bytes(urb.retrieve()[:28]))
        buffer = urb.resolve(16, length)
        data = bytes(buffer.retrieve())
        if urb_type == 2:
            reply = control(data[:8])
            reapable.append((urb, buffer, -errno.EPIPE if reply is None else 0, 8, reply or b''))
        elif endpoint & 0x80:
            waiting.append((endpoint, urb, buffer))
        else:
            replies.setdefault(endpoint | 0x80, []).append(answer(data))
            reapable.append((urb, buffer, 0, 0, data))
        serve()
        client.complete(0, 0)
    elif request in (0x4008550C, 0x4008550D):  # REAPURB, REAPURBNDELAY
        if not reapable:
            client.complete(-1, errno.EAGAIN)
            return True
        urb, buffer, status, offset, data = reapable.pop(0)
        buffer.update(offset, data)
        urb.update(4, struct.pack('<i', status))
        urb.update(28, struct.pack('<i', len(data)))
        argument.resolve(0, 8).set_ptr(0, urb)
        client.complete(0, 0)
    elif request == 0x550B:  # DISCARDURB
        address = struct.unpack('<Q', bytes(argument.retrieve()[:8]))[0]
        found = [item for item in waiting if item[1].client_addr == address]
        for item in found:
            waiting.remove(item)
            reapable.append(item[1:] + (-errno.ENOENT, 0, b''))
        client.complete(0 if found else -1, 0 if found else errno.EINVAL)
    elif request in (0x5514, 0x80045505, 0x8004550F, 0x80045510, 0x80085504):
        client.complete(0, 0)  # RESET, SETCONFIGURATION, CLAIMINTERFACE, RELEASEINTERFACE, SETINTERFACE
    else:
        client.complete(-1, errno.ENOTTY)
    return True


testbed = UMockdev.Testbed.new()
testbed.add_from_string(f'''P: /devices/platform/usb/usb1/1-1
N: bus/usb/001/002
E: SUBSYSTEM=usb
E: DEVTYPE=usb_device
E: DEVNAME=/dev/bus/usb/001/002
A: busnum=1\\n
A: devnum=2\\n
A: idVendor=0d28\\n
A: idProduct=0204\\n
A: bConfigurationValue=1\\n
A: speed=12\\n
H: descriptors={descriptors.hex()}
''')
handler = UMockdev.IoctlBase()
handler.connect('handle-ioctl', handle)
testbed.attach_ioctl('/dev/bus/usb/001/002', handler)
sys.exit(subprocess.call(sys.argv[1:], env=dict(
    os.environ, UMOCKDEV_DIR=testbed.get_root_dir(), LD_PRELOAD='libumockdev-preload.so.0', DOTNET_EnableDiagnostics='0')))
