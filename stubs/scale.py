"""Stand-in for the scale: a plain stub, not the device.

python3 stubs/scale.py WEIGHT LINK
Opens a pseudo-terminal and points the symlink LINK at it. ENQ is answered with ACK, DC1 with
'i' followed by WEIGHT. Once the program has opened and closed the pseudo-terminal, a fresh one
takes its place, since SerialPort cannot open the same one twice. Runs until it is stopped."""
import os, sys, time, tty

weight, link = sys.argv[1].encode(), sys.argv[2]
while True:
    master, slave = os.openpty()
    tty.setraw(slave)
    os.symlink(os.ttyname(slave), link + ".new")
    os.replace(link + ".new", link)
    os.close(slave)
    used = False
    while True:
        try:
            data = os.read(master, 64)
        except OSError:  # no one holds the other end
            if used:
                break
            time.sleep(0.05)
            continue
        used = True
        for byte in data:
            if byte == 5:
                os.write(master, b"\x06")
            elif byte == 17:
                os.write(master, b"i" + weight)
    os.close(master)
