import os, subprocess, sys, tempfile, time, tty, unittest
from pathlib import Path

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
DLL = os.path.join(ROOT, "src", "bin", "Debug", "net10.0", "ConsoleSerialComms.dll")


def run(folder, *args):
    os.makedirs(folder, exist_ok=True)
    return subprocess.run(["dotnet", DLL, *map(str, args)], cwd=folder, capture_output=True, text=True, timeout=30)


class ScaleTest(unittest.TestCase):
    def setUp(self):
        folder = tempfile.TemporaryDirectory()
        self.addCleanup(folder.cleanup)
        self.tmp = Path(folder.name)

    def scale(self):
        link = self.tmp / "scale"
        stub = subprocess.Popen([sys.executable, os.path.join(ROOT, "stubs", "scale.py"), "12.50", str(link)])
        self.addCleanup(stub.wait)
        self.addCleanup(stub.kill)
        while not link.exists():
            time.sleep(0.05)
        return link

    def test_reading_goes_to_a_new_output_folder_and_the_console(self):
        out = run(self.tmp, self.scale(), "out/weight.txt").stdout
        self.assertEqual((self.tmp / "out" / "weight.txt").read_text(), "12.50\n")
        self.assertIn("12.50", out.splitlines())

    def test_log_is_written_only_when_the_third_argument_holds_y(self):
        scale = self.scale()
        run(self.tmp / "a", scale, "w.txt", "Y")
        log = self.tmp / "a" / "logs" / time.strftime("log_%Y%m%d.txt")
        self.assertTrue(log.read_text().splitlines()[-1].endswith("## Application Exit ##"))
        run(self.tmp / "b", scale, "w.txt", "no")
        self.assertTrue((self.tmp / "b" / "w.txt").exists() and not (self.tmp / "b" / "logs").exists())

    def test_reading_that_comes_in_parts(self):
        for n, parts in enumerate([["\x02", "i1", "2.50"], ["ABCDEi1", "2.50"]]):
            with self.subTest(parts=parts):
                master, slave = os.openpty()
                tty.setraw(slave)
                os.makedirs(self.tmp / str(n))
                prog = subprocess.Popen(["dotnet", DLL, os.ttyname(slave), "w.txt"], cwd=self.tmp / str(n), stdout=subprocess.DEVNULL)
                while (byte := os.read(master, 1)) != b"\x11":
                    if byte == b"\x05":
                        os.write(master, b"\x06")
                for part in parts:
                    os.write(master, part.encode())
                    time.sleep(0.3)
                prog.wait(30)
                os.close(master), os.close(slave)
                self.assertEqual((self.tmp / str(n) / "w.txt").read_text(), "12.50\n")

    def test_silent_scale(self):
        master, slave = os.openpty()
        out = run(self.tmp, os.ttyname(slave), "w.txt")
        os.close(master), os.close(slave)
        self.assertTrue(out.returncode == 1 and "No Response Detected" in out.stdout and not (self.tmp / "w.txt").exists())

    def test_missing_port(self):
        out = run(self.tmp, self.tmp / "none", "w.txt")
        self.assertTrue(out.returncode == 1 and "Error:" in out.stdout and not (self.tmp / "w.txt").exists())
