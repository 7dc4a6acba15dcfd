# Stand-in for the code-signing service that Booster.Cli talks to; the real service is not to be had here.
# It signs for real with osslsigncode (Authenticode), using a self-signed certificate made with openssl.
# Usage: python3 stubs/signer.py PORT DIR [--tls-cert PEM --tls-key PEM]
# DIR holds the signing certificate and key (sign-cert.pem, sign-key.pem); they are made when missing.
import argparse, base64, datetime, json, os, re, ssl, subprocess, tempfile, threading, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PENDING, SIGNING, SIGNED, ERROR = range(4)
binaries, signed_blobs = {}, {}


def now():
    return datetime.datetime.now(datetime.timezone.utc).isoformat()


def sign(binary, blob):
    binary['Status'] = SIGNING
    with tempfile.TemporaryDirectory() as tmp:
        unsigned, signed = os.path.join(tmp, 'in'), os.path.join(tmp, 'out')
        with open(unsigned, 'wb') as f:
            f.write(blob)
        run = subprocess.run(['osslsigncode', 'sign', '-certs', cert, '-key', key, '-in', unsigned, '-out', signed],
                             capture_output=True, text=True)
        if run.returncode == 0:
            with open(signed, 'rb') as f:
                signed_blobs[binary['Id']] = f.read()
            binary['Status'] = SIGNED
        else:
            binary['Error'] = (run.stdout + run.stderr).strip()
            binary['Status'] = ERROR
    binary['FinishedTime'] = now()


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body, content_type='application/json'):
        if content_type == 'application/json':
            body = json.dumps(body).encode()
        self.send_response(status)
        self.send_header('Content-Type', content_type)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        if self.path != '/api/v1/binary':
            return self.answer(404, {'code': 404, 'data': None, 'msg': 'Not found'})
        request = json.loads(self.rfile.read(int(self.headers['Content-Length'])))
        blob = base64.b64decode(request.get('Blob') or '')
        if not blob:
            return self.answer(400, {'code': 400, 'data': None, 'msg': 'Blob is empty'})
        id = str(uuid.uuid4())
        binaries[id] = {'Id': id, 'Type': request.get('Type', 0), 'Status': PENDING, 'CreatedTime': now(),
                        'FinishedTime': None, 'Error': None, 'FileName': request.get('FileName')}
        threading.Thread(target=sign, args=(binaries[id], blob)).start()
        self.answer(200, {'code': 200, 'data': {'Id': id}, 'msg': None})

    def do_GET(self):
        match = re.fullmatch(r'/api/v1/binary/([0-9a-fA-F-]+)(/blob)?', self.path)
        binary = match and binaries.get(match.group(1).lower())
        if not binary:
            self.answer(404, {'code': 404, 'data': None, 'msg': 'Not found'})
        elif not match.group(2):
            self.answer(200, {'code': 200, 'data': binary, 'msg': None})
        elif binary['Status'] == SIGNED:
            self.answer(200, signed_blobs[binary['Id']], 'application/octet-stream')
        else:
            self.answer(404, {'code': 404, 'data': None, 'msg': 'Not signed'})


if __name__ == '__main__':
    parser = argparse.ArgumentParser()
    parser.add_argument('port', type=int)
    parser.add_argument('dir')
    parser.add_argument('--tls-cert')
    parser.add_argument('--tls-key')
    args = parser.parse_args()
    cert, key = os.path.join(args.dir, 'sign-cert.pem'), os.path.join(args.dir, 'sign-key.pem')
    os.makedirs(args.dir, exist_ok=True)
    if not os.path.exists(cert):
        subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '365', '-keyout', key,
                        '-out', cert, '-subj', '/CN=Stand-in code signer', '-addext', 'extendedKeyUsage=codeSigning'],
                       check=True, capture_output=True)
    server = ThreadingHTTPServer(('127.0.0.1', args.port), Handler)
    if args.tls_cert:
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(args.tls_cert, args.tls_key)
        server.socket = context.wrap_socket(server.socket, server_side=True)
    print('listening on', args.port, flush=True)
    server.serve_forever()
