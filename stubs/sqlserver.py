#!/usr/bin/env python3
"""Stand-in for SQL Server instance APOLLOMED: SSRP on UDP 127.0.0.1:1434 names its TCP port, where it speaks TDS 7.4
unencrypted (SQL logins, batches, sp_executesql). Statements run on the SQLite file --db; those SQLite cannot parse
(T-SQL DDL, logins, roles) are answered done. Logins and statements with parameters go to --journal."""
import argparse, json, socket, socketserver, sqlite3, struct, threading

p = argparse.ArgumentParser()
p.add_argument('--port', type=int, default=14330)
p.add_argument('--db', required=True)
p.add_argument('--journal', required=True)
a = p.parse_args()
COLLATION = b'\x09\x04\xd0\x00\x34'  # Latin1_General_CI_AS


def journal(*fields):
    with open(a.journal, 'a') as f:
        f.write('\t'.join(fields) + '\n')


def text(s):
    return s.encode('utf-16le')


def us_varchar(s):
    return struct.pack('<H', len(text(s)) // 2) + text(s)


def b_varchar(s):
    return bytes([len(s)]) + text(s)


def token(kind, body):
    return struct.pack('<BH', kind, len(body)) + body


def done(status=0, count=0):
    return struct.pack('<BHHQ', 0xFD, status, 0, count)


def error(message, number=50000):
    body = struct.pack('<iBB', number, 1, 16) + us_varchar(message) + b_varchar('APOLLOMED') + b'\0' + struct.pack('<i', 1)
    return token(0xAA, body) + done(2)


def prelogin():  # version, encryption not supported, instance, thread id, MARS
    options, head, data = [bytes([15, 0, 7, 208, 0, 0]), b'\2', b'\0', b'', b'\0'], b'', b''
    for kind, value in enumerate(options):
        head += struct.pack('>BHH', kind, 26 + len(data), len(value))
        data += value
    return head + b'\xff' + data


def login(d):
    offset, length = struct.unpack('<HH', d[40:44])
    user = d[offset:offset + 2 * length].decode('utf-16le')
    journal('LOGIN', user or 'Windows authentication')
    if not user:
        return error('Login failed. The login is from an untrusted domain.', 18452)
    return (token(0xE3, b'\1' + b_varchar('Evmeria') + b_varchar('master')) + token(0xE3, b'\7\5' + COLLATION + b'\0')
            + token(0xAD, b'\1\x74\0\0\4' + b_varchar('Microsoft SQL Server') + bytes([15, 0, 7, 208])) + done())


def run(sql, params):
    journal('SQL', sql, json.dumps(params))
    db = sqlite3.connect(a.db)
    try:
        cursor = db.execute(sql, params)
    except (sqlite3.Error, sqlite3.Warning) as e:
        unparsed = any(m in str(e) for m in ('syntax error', 'unrecognized token', 'one statement', 'incomplete input'))
        return done() if unparsed else error(str(e))
    reply, count = b'', max(cursor.rowcount, 0)
    if cursor.description:  # every column as nvarchar(4000)
        reply = struct.pack('<BH', 0x81, len(cursor.description)) + b''.join(
            struct.pack('<IHBH', 0, 1, 0xE7, 8000) + COLLATION + b_varchar(c[0]) for c in cursor.description)
        for count, row in enumerate(cursor, 1):
            reply += b'\xd1' + b''.join(b'\xff\xff' if v is None else struct.pack('<H', len(text(str(v)))) + text(str(v)) for v in row)
    db.commit()
    db.close()
    return reply + done(0x10, count)


def rpc(d):
    """sp_executesql: @stmt, @params, then the statement's parameters: nvarchar(n) or int."""
    i = struct.unpack('<I', d[:4])[0]
    i += 6 if d[i:i + 2] == b'\xff\xff' else 4 + 2 * struct.unpack('<H', d[i:i + 2])[0]
    values = []
    while i < len(d):
        name = d[i + 1:i + 1 + 2 * d[i]].decode('utf-16le')
        i += 2 + 2 * d[i]
        if d[i] == 0x26:  # INTN
            n = d[i + 2]
            values.append((name, int.from_bytes(d[i + 3:i + 3 + n], 'little', signed=True) if n else None))
            i += 3 + n
        else:  # NVARCHAR: type, max length, collation, length, UTF-16
            n = struct.unpack('<H', d[i + 8:i + 10])[0]
            values.append((name, None if n == 0xFFFF else d[i + 10:i + 10 + n].decode('utf-16le')))
            i += 10 + n % 0xFFFF
    return run(values[0][1], {name.lstrip('@'): value for name, value in values[2:]})


class TDS(socketserver.BaseRequestHandler):
    def read(self, n):
        data = b''
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                raise EOFError
            data += chunk
        return data

    def handle(self):
        handlers = {0x12: lambda d: prelogin(), 0x10: login, 0x03: rpc,
                    0x01: lambda d: run(d[struct.unpack('<I', d[:4])[0]:].decode('utf-16le'), {})}
        try:
            while True:
                data, status = b'', 0
                while not status & 1:
                    kind, status, length = struct.unpack('>BBH4x', self.read(8))
                    data += self.read(length - 8)
                reply = handlers.get(kind, lambda d: done())(data)
                chunks = [reply[i:i + 4000] for i in range(0, len(reply), 4000)]
                for n, chunk in enumerate(chunks):
                    self.request.sendall(struct.pack('>BBHHBB', 4, n == len(chunks) - 1, len(chunk) + 8, 0, n + 1, 0) + chunk)
        except EOFError:
            pass


def ssrp():
    udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    udp.bind(('127.0.0.1', 1434))
    while True:
        peer = udp.recvfrom(1024)[1]
        answer = ('ServerName;%s;InstanceName;APOLLOMED;IsClustered;No;Version;15.0.2000.5;tcp;%d;;' % (socket.gethostname(), a.port)).encode()
        udp.sendto(struct.pack('<BH', 5, len(answer)) + answer, peer)


threading.Thread(target=ssrp, daemon=True).start()
socketserver.ThreadingTCPServer.allow_reuse_address = True
socketserver.ThreadingTCPServer(('127.0.0.1', a.port), TDS).serve_forever()
