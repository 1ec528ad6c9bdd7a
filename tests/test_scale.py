import os, subprocess, sys, time, tty
import pytest

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
DLL = os.path.join(ROOT, "src", "bin", "Debug", "net10.0", "ConsoleSerialComms.dll")


def run(folder, *args):
    os.makedirs(folder, exist_ok=True)
    return subprocess.run(["dotnet", DLL, *map(str, args)], cwd=folder, capture_output=True, text=True, timeout=30)


@pytest.fixture
def scale(tmp_path):
    link = tmp_path / "scale"
    stub = subprocess.Popen([sys.executable, os.path.join(ROOT, "stubs", "scale.py"), "12.50", str(link)])
    while not link.exists():
        time.sleep(0.05)
    yield link
    stub.kill()


def test_reading_goes_to_a_new_output_folder_and_the_console(tmp_path, scale):
    out = run(tmp_path, scale, "out/weight.txt").stdout
    assert (tmp_path / "out" / "weight.txt").read_text() == "12.50\n"
    assert "12.50" in out.splitlines()


def test_log_is_written_only_when_the_third_argument_holds_y(tmp_path, scale):
    run(tmp_path / "a", scale, "w.txt", "Y")
    log = tmp_path / "a" / "logs" / time.strftime("log_%Y%m%d.txt")
    assert log.read_text().splitlines()[-1].endswith("## Application Exit ##")
    run(tmp_path / "b", scale, "w.txt", "no")
    assert (tmp_path / "b" / "w.txt").exists() and not (tmp_path / "b" / "logs").exists()


@pytest.mark.parametrize("parts", [["\x02", "i1", "2.50"], ["ABCDEi1", "2.50"]])
def test_reading_that_comes_in_parts(tmp_path, parts):
    master, slave = os.openpty()
    tty.setraw(slave)
    prog = subprocess.Popen(["dotnet", DLL, os.ttyname(slave), "w.txt"], cwd=tmp_path, stdout=subprocess.DEVNULL)
    while (byte := os.read(master, 1)) != b"\x11":
        if byte == b"\x05":
            os.write(master, b"\x06")
    for part in parts:
        os.write(master, part.encode())
        time.sleep(0.3)
    prog.wait(30)
    os.close(master), os.close(slave)
    assert (tmp_path / "w.txt").read_text() == "12.50\n"


def test_silent_scale(tmp_path):
    master, slave = os.openpty()
    out = run(tmp_path, os.ttyname(slave), "w.txt")
    os.close(master), os.close(slave)
    assert out.returncode == 1 and "No Response Detected" in out.stdout and not (tmp_path / "w.txt").exists()


def test_missing_port(tmp_path):
    out = run(tmp_path, tmp_path / "none", "w.txt")
    assert out.returncode == 1 and "Error:" in out.stdout and not (tmp_path / "w.txt").exists()
