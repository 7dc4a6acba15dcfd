import base64, os, shutil, socket, subprocess, sys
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
    files = pe_copies(tmp_path, '{a}/a.dll', 'b.exe')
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
    run = booster(*signer[1], '-ca', str(signer[0] / 'sign-cert.pem'), '-f', str(tmp_path / 'empty.dll'))
    assert run.returncode == 1
    assert 'Upload binary failed, certificate=1' in run.stdout and 'BadRequest' in run.stdout and 'Blob is empty' in run.stdout
    assert (tmp_path / 'empty.dll').read_bytes() == b''


def test_signs_through_the_default_service_over_https(tmp_path):
    def openssl(*args):
        return subprocess.run(['openssl', *args], cwd=tmp_path, check=True, capture_output=True, text=True).stdout
    openssl('req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-keyout', 'ca.key', '-out', 'ca.pem', '-subj', '/CN=Test CA')
    (tmp_path / 'ext').write_text('subjectAltName=DNS:signer.example\n')
    for name in 'server', 'client':
        openssl('req', '-newkey', 'rsa:2048', '-nodes', '-keyout', f'{name}.key', '-out', f'{name}.csr', '-subj', f'/CN={name}')
        openssl('x509', '-req', '-in', f'{name}.csr', '-CA', 'ca.pem', '-CAkey', 'ca.key', '-CAcreateserial',
                '-extfile', 'ext', '-out', f'{name}.pem')
    openssl('pkcs12', '-export', '-legacy', '-in', 'client.pem', '-inkey', 'client.key', '-out', 'client.pfx',
            '-passout', 'pass:secret')
    trust = tmp_path / 'config' / '.mono' / 'new-certs' / 'Trust'
    trust.mkdir(parents=True)
    shutil.copy(tmp_path / 'ca.pem', trust / (openssl('x509', '-hash', '-noout', '-in', 'ca.pem').strip() + '.0'))
    (tmp_path / 'hosts').write_text('127.0.0.1 signer.example\n')
    signer = start_signer(tmp_path, 443, '--tls-cert', str(tmp_path / 'server.pem'), '--tls-key',
                          str(tmp_path / 'server.key'), prefix=['unshare', '--mount', '--net', 'sh', '-c',
                          f'mount --bind {tmp_path}/hosts /etc/hosts && ip link set lo up && exec "$0" "$@"'])
    try:
        files = pe_copies(tmp_path, 'a.dll', 'b.dll')
        pfx = base64.b64encode((tmp_path / 'client.pfx').read_bytes()).decode()
        inside = dict(prefix=['nsenter', '-t', str(signer.pid), '-n', '-m'],
                      env=dict(os.environ, XDG_CONFIG_HOME=str(tmp_path / 'config')))
        for args in (['-c', str(tmp_path / 'client.pfx'), '-cp', 'secret', '-f', files[0]],
                     ['-cb', pfx, '-cp', 'secret', '-ca', str(tmp_path / 'ca.pem'), '-f', files[1]]):
            run = booster(*args, **inside)
            assert run.returncode == 0, run.stdout
        assert all(signed(file, tmp_path) for file in files)
    finally:
        signer.kill()
