import os, shutil, socket, subprocess, sys
import pytest

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
BIN = os.path.join(ROOT, 'src', 'Booster.Cli', 'bin', 'Debug', 'net48')
EXE = os.path.join(BIN, 'Booster.Cli.exe')


def booster(*args, prefix=(), env=None):
    return subprocess.run([*prefix, 'mono', EXE, *args], capture_output=True, text=True, env=env)


def start_signer(folder, port, *args, prefix=()):
    signer = subprocess.Popen([*prefix, sys.executable, os.path.join(ROOT, 'stubs', 'signer.py'), str(port), str(folder),
                               *args], stdout=subprocess.PIPE, text=True)
    assert 'listening' in signer.stdout.readline()
    return signer


@pytest.fixture(scope='module')
def signer(tmp_path_factory):
    folder = tmp_path_factory.mktemp('signer')
    with socket.socket() as s:
        s.bind(('127.0.0.1', 0))
        port = s.getsockname()[1]
    process = start_signer(folder, port)
    yield folder, ['-h', f'http://127.0.0.1:{port}']
    process.kill()


def pe_copies(folder, *names):
    for name in names:
        folder.joinpath(name).parent.mkdir(parents=True, exist_ok=True)
        shutil.copy(os.path.join(BIN, 'Newtonsoft.Json.dll' if name.endswith('.dll') else 'Booster.Cli.exe'), folder / name)
    return [str(folder / name) for name in names]


def signed(path, signer_folder):
    return subprocess.run(['osslsigncode', 'verify', '-CAfile', str(signer_folder / 'sign-cert.pem'), '-in', path],
                          capture_output=True).returncode == 0


def test_unknown_option_is_refused():
    run = booster('-x')
    assert run.returncode == 1
    assert 'Invalid argument: -x' in run.stdout


def test_signs_listed_files(signer, tmp_path):
    files = pe_copies(tmp_path, 'a.dll', 'b.exe')
    run = booster(*signer[1], '-f', files[0], '-f', files[1])
    assert run.returncode == 0, run.stdout
    assert all(signed(file, signer[0]) for file in files)


def test_signs_dlls_and_exes_below_a_folder(signer, tmp_path):
    files = pe_copies(tmp_path, 'a.dll', 'sub/b.exe')
    (tmp_path / 'notes.txt').write_text('notes')
    run = booster(*signer[1], '-d', str(tmp_path))
    assert run.returncode == 0, run.stdout
    assert all(signed(file, signer[0]) for file in files)
    assert (tmp_path / 'notes.txt').read_text() == 'notes'


def test_file_the_service_cannot_sign_fails(signer, tmp_path):
    (tmp_path / 'notes.txt').write_text('notes')
    run = booster(*signer[1], '-f', str(tmp_path / 'notes.txt'))
    assert run.returncode == 1
    assert 'Server returned error result' in run.stdout
    assert (tmp_path / 'notes.txt').read_text() == 'notes'


def test_refused_upload_prints_the_services_answer(signer, tmp_path):
    (tmp_path / 'empty.dll').write_bytes(b'')
    run = booster(*signer[1], '-f', str(tmp_path / 'empty.dll'))
    assert run.returncode == 1
    assert 'Upload binary failed' in run.stdout and 'BadRequest' in run.stdout and 'Blob is empty' in run.stdout
    assert (tmp_path / 'empty.dll').read_bytes() == b''
