import os, subprocess

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
EXE = os.path.join(ROOT, 'src', 'Booster.Cli', 'bin', 'Debug', 'net48', 'Booster.Cli.exe')


def booster(*args, prefix=(), env=None):
    return subprocess.run([*prefix, 'mono', EXE, *args], capture_output=True, text=True, env=env)


def test_unknown_option_is_refused():
    run = booster('-x')
    assert run.returncode == 1
    assert 'Invalid argument: -x' in run.stdout
