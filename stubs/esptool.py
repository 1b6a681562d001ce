# Stand-in for esptool with an ESP32 board on a serial port; the build places it beside the program
# as ZALRORA_MINI_COMMON.bin when not building on Windows. A board on port COMn is its flash image: a
# file named COMn in the working folder (the program's esptool folder); plugging a board in is
# creating that file. It takes the command line that FormMain.burnEsptool builds, prints its progress
# and ends as esptool does: "Hard resetting via RTS pin..." on success, "A fatal error occurred: ..."
# otherwise.
import argparse
import os
import sys
import time

FLASH_SIZE = 4 * 1024 * 1024


def fail(message):
    print("A fatal error occurred: " + message)
    sys.exit(2)


parser = argparse.ArgumentParser(prog="esptool.py")
parser.add_argument("--chip", default="auto")
parser.add_argument("--port", required=True)
parser.add_argument("--baud", type=int, default=115200)
commands = parser.add_subparsers(dest="command", required=True)
commands.add_parser("erase_flash")
write = commands.add_parser("write_flash")
write.add_argument("--flash_mode", default="keep")
write.add_argument("--flash_freq", default="keep")
write.add_argument("--flash_size", default="keep")
write.add_argument("addr_filename", nargs="+")
args = parser.parse_args()

print("esptool.py stand-in")
print("Serial port " + args.port)
if not os.path.isfile(args.port):
    fail("Could not open %s, the port doesn't exist" % args.port)
print("Connecting....")
print("Chip is " + args.chip.upper())

if args.command == "erase_flash":
    print("Erasing flash (this may take a while)...")
    with open(args.port, "wb") as board:
        board.write(b"\xff" * FLASH_SIZE)
    print("Chip erase completed successfully")
else:
    pairs = args.addr_filename
    if len(pairs) % 2:
        fail("Each address needs a file")
    images = []
    for address, filename in zip(pairs[0::2], pairs[1::2]):
        try:
            with open(filename, "rb") as image:
                images.append((int(address, 0), image.read()))
        except OSError as error:
            fail("Could not read %s: %s" % (filename, error.strerror))
    print("Configuring flash size...")
    with open(args.port, "r+b") as board:
        for address, data in images:
            board.seek(address)
            board.write(data)
            time.sleep(len(data) * 10 / args.baud)
            print("Wrote %d bytes at 0x%08x" % (len(data), address))
    print("Hash of data verified.")

print("Leaving...")
print("Hard resetting via RTS pin...")
