#!/usr/bin/env python3
# Stand-in for a network speaker: serves the speaker's HTTP+JSON API (/ipcontrol/v1) on port 80
# and answers DNS-SD queries for _http._tcp.local on UDP 5353, both at the address it is given.
# GET /requests lists the latest requests it received (for tests).
# Usage: python3 speaker.py 127.0.0.2 "Living Room"
import collections, json, re, socket, struct, sys, threading, time, uuid, zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ADDR, NAME = sys.argv[1], sys.argv[2]
HOST = re.sub(r'[^a-z0-9]+', '-', NAME.lower()).strip('-') + '.local'
ID = lambda kind: str(uuid.uuid5(uuid.NAMESPACE_DNS, f'{NAME}/{kind}'))
STEP = 5  # volumeUp/volumeDown step
TRACKS = [('Blue Hour', 'The Quiet Rooms', 'Night Lines', 241), ('Paper Boats', 'Lena Marr', 'Harbour', 198),
          ('Slow Engines', 'Field Notes', 'Static Summer', 305)]
# type -> (available operations, track list or None for a physical input)
KINDS = {'spotifyconnect': (['play', 'pause', 'next', 'previous'], TRACKS), 'airplay2': (['play', 'pause', 'next', 'previous'], TRACKS[::-1]),
         'bluetooth': (['play', 'pause', 'next', 'previous'], TRACKS[1:]), 'upnp': (['play', 'pause', 'next', 'previous'], TRACKS[:2]),
         'optical': (['play', 'pause'], None), 'line': (['play', 'pause'], None)}
S = {'volume': 35, 'muted': False, 'night': False, 'playing': True, 'power': 'on', 'advertising_until': 0,
     'sources': [{'sourceId': ID(t), 'type': t, 'track': 0} for t in KINDS], 'current': 0}
LOCK = threading.Lock()
REQUESTS = collections.deque(maxlen=100)  # 'METHOD /path' of the latest API requests, served at GET /requests


class Err(Exception):
    def __init__(self, code, message): super().__init__(message); self.code = code


def device():
    return {'deviceId': ID('device'), 'deviceName': NAME, 'groupId': ID('group'), 'systemId': ID('system'),
            'model': 'Stand-in One', 'modelFamily': 'Stand-in', 'serial': 'SN' + ID('serial')[:8].upper(),
            'release': {'version': '2.16.1', 'canonicalVersion': '2.16.1.49152', 'buildType': 'release'},
            'firmwareFamily': 'standin', 'role': 'Mono', 'isSystemLeader': True,
            'ipControlVersion': '1', 'powerRating': '100W', 'setupState': 'finished', 'installationId': ID('install'),
            'availableFeatures': ['nightMode', 'bluetooth', 'powerManagement'], 'powerState': S['power']}


def current():
    src = S['sources'][S['current']]
    ops, tracks = KINDS[src['type']]
    meta = {}
    if tracks:
        title, artist, album, dur = tracks[src['track'] % len(tracks)]
        meta = {'title': title, 'artist': artist, 'album': album, 'duration': dur, 'trackNumber': src['track'] % len(tracks) + 1,
                'coverArtUrl': f'http://{ADDR}/art/{src["type"]}/{src["track"] % len(tracks)}.bmp', 'coverArtDataPresent': True}
    out = {'availableOperations': ops, 'metadata': meta, 'muteState': 'muted' if S['muted'] else 'unmuted',
           'playingState': 'playing' if S['playing'] else 'paused',
           'source': {'deviceId': ID('device'), 'sourceId': src['sourceId'], 'type': src['type']}}
    if src['type'] == 'bluetooth':
        out['peerDeviceName'] = 'Pocket Phone'
    return out


def source_index(sid):
    if sid == 'current':
        return S['current']
    for i, s in enumerate(S['sources']):
        if s['sourceId'] == sid:
            return i
    raise Err('InvalidValue', f'unknown source {sid}')


def playback(sid, op):
    i = source_index(sid)
    if op == 'mute' or op == 'unmute':
        S['muted'] = op == 'mute'
        return
    ops, tracks = KINDS[S['sources'][i]['type']]
    if op not in ops:
        raise Err('PlaybackOperationNotAvailable', f'{op} not available for this source')
    if op == 'play':
        S['current'], S['playing'], S['power'] = i, True, 'on'
    elif i != S['current']:
        raise Err('NoCurrentSource', 'source is not the current one')
    elif op == 'pause':
        S['playing'] = False
    else:
        S['sources'][i]['track'] += 1 if op == 'next' else -1


def field(body, key, allowed=None):
    if not isinstance(body, dict) or key not in body:
        raise Err('InvalidValue', f'missing {key}')
    v = body[key]
    if allowed is not None and v not in allowed:
        raise Err('InvalidValue', f'bad {key}: {v!r}')
    return v


def route(method, path, body):
    """Answers one API request from the state; returns the JSON object to send, or None for 404."""
    m = re.fullmatch(r'/ipcontrol/v1/(devices|systems|groups)/current(/.*)?', path)
    if not m:
        return None
    ns, rest = m.group(1), (m.group(2) or '').rstrip('/')
    get = method == 'GET'
    if rest == '' and get:
        if ns == 'devices':
            return device()
        if ns == 'systems':
            return {'systemId': ID('system'), 'systemName': NAME, 'groupId': ID('group'), 'availableFeatures': device()['availableFeatures'],
                    'devices': [{'deviceId': ID('device'), 'deviceName': NAME, 'isSystemLeader': True, 'role': 'Mono', 'serial': device()['serial']}]}
        return {'groupId': ID('group'), 'systems': [{'systemId': ID('system'), 'systemName': NAME}]}
    if rest == '/sources' and get:
        return {'sources': [{'deviceId': ID('device'), 'sourceId': s['sourceId'], 'type': s['type']} for s in S['sources']]}
    if rest == '/sources/current' and get:
        return current()
    m = re.fullmatch(r'/sources/([^/]+)/playback/(play|pause|next|previous|mute|unmute)', rest)
    if m and not get:
        playback(m.group(1), m.group(2))
        return {}
    if rest == '/sources/current/soundControl/volume':
        if not get:
            v = field(body, 'volume')
            if type(v) is not int or not 0 <= v <= 100:
                raise Err('InvalidValue', f'volume must be 0..100, got {v!r}')
            S['volume'] = v
            return {}
        return {'volume': S['volume']}
    if rest in ('/sources/current/soundControl/volumeUp', '/sources/current/soundControl/volumeDown') and not get:
        S['volume'] = max(0, min(100, S['volume'] + (STEP if rest.endswith('Up') else -STEP)))
        return {}
    if rest == '/settings/audio/nightMode':
        if not get:
            S['night'] = field(body, 'nightMode', ('on', 'off')) == 'on'
            return {}
        return {'nightMode': 'on' if S['night'] else 'off'}
    if rest == '/bluetooth/startAdvertising' and not get:
        S['advertising_until'] = time.time() + 120
        return {}
    if rest == '/bluetooth' and get:
        return {'advertising': time.time() < S['advertising_until']}
    if rest == '/powerOff' and not get:
        S['power'], S['playing'] = 'standby', False
        return {}
    if rest == '/restart' and not get:
        S['power'], S['playing'], S['muted'], S['advertising_until'] = 'on', False, False, 0
        return {}
    return None


def bmp(seed):
    """An 8x8 single-colour BMP to serve as album art."""
    c = zlib.crc32(seed.encode()).to_bytes(4, 'little')[:3]
    pixels = c * 64
    return b'BM' + struct.pack('<IHHI', 54 + len(pixels), 0, 0, 54) + struct.pack('<IiiHHIIiiII', 40, 8, 8, 1, 24, 0, len(pixels), 2835, 2835, 0, 0) + pixels


class Handler(BaseHTTPRequestHandler):
    def send(self, code, data, ctype='application/json'):
        self.send_response(code)
        self.send_header('Content-Type', ctype)
        self.send_header('Content-Length', str(len(data)))
        self.send_header('Connection', 'close')
        self.end_headers()
        self.wfile.write(data)

    def handle_any(self):
        path = self.path.split('?')[0]
        raw = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        if self.command == 'GET' and path.startswith('/art/'):
            return self.send(200, bmp(path), 'image/bmp')
        if self.command == 'GET' and path == '/requests':
            return self.send(200, json.dumps(list(REQUESTS)).encode())
        REQUESTS.append(f'{self.command} {path}')
        if self.command == 'GET' and path == '/':
            return self.send(200, f'<html><body><h1>{NAME}</h1></body></html>'.encode(), 'text/html')
        try:
            body = json.loads(raw) if raw.strip() else {}
            with LOCK:
                out = route(self.command, path, body)
        except Err as e:
            out = {'error': {'code': e.code, 'message': str(e), 'details': {'path': path}}}
        except ValueError as e:
            out = {'error': {'code': 'InvalidValue', 'message': f'bad JSON: {e}', 'details': {'path': path}}}
        if out is None:
            return self.send(404, json.dumps({'error': {'code': 'Error', 'message': 'not found', 'details': {'path': path}}}).encode())
        self.send(200, json.dumps(out).encode())

    do_GET = do_POST = do_PUT = handle_any

    def log_message(self, *a):
        pass


def name_bytes(name):
    return b''.join(bytes([len(p)]) + p for p in (l.encode() for l in name.split('.')) if p) + b'\0'


def read_name(data, off):
    labels, jumped, end = [], False, off
    while data[off]:
        if data[off] & 0xC0 == 0xC0:
            if not jumped:
                end = off + 2
            off, jumped = ((data[off] & 0x3F) << 8) | data[off + 1], True
            continue
        labels.append(data[off + 1:off + 1 + data[off]].decode(errors='replace'))
        off += 1 + data[off]
    return '.'.join(labels), (end if jumped else off + 1)


def rr(name, rtype, rdata, ttl=120):
    return name_bytes(name) + struct.pack('>HHIH', rtype, 1, ttl, len(rdata)) + rdata


def dns_answer(query):
    """Builds the reply to one DNS-SD query, or None when nothing asked is ours."""
    qid, _, qd = struct.unpack('>HHH', query[:6])
    off, questions, answers, extra = 12, b'', [], []
    instance, service = f'{NAME}._http._tcp.local', '_http._tcp.local'
    for _ in range(qd):
        qname, off = read_name(query, off)
        qtype = struct.unpack('>H', query[off:off + 2])[0]
        questions += name_bytes(qname) + query[off:off + 4]
        off += 4
        q, anytype = qname.lower().rstrip('.'), qtype == 255
        if q == '_services._dns-sd._udp.local' and (qtype == 12 or anytype):
            answers.append(rr(q, 12, name_bytes(service)))
        elif q == service and (qtype == 12 or anytype):
            answers.append(rr(service, 12, name_bytes(instance)))
            txt = b''.join(bytes([len(t)]) + t for t in (f'name={NAME}'.encode(), b'model=Stand-in One', b'path=/ipcontrol/v1'))
            extra += [rr(instance, 33, struct.pack('>HHH', 0, 0, 80) + name_bytes(HOST)), rr(instance, 16, txt),
                      rr(HOST, 1, socket.inet_aton(ADDR))]
        elif q == HOST and (qtype == 1 or anytype):
            answers.append(rr(HOST, 1, socket.inet_aton(ADDR)))
    if not answers:
        return None
    return struct.pack('>HHHHHH', qid, 0x8400, qd, len(answers), 0, len(extra)) + questions + b''.join(answers + extra)


def dns_loop():
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.bind((ADDR, 5353))
    while True:
        data, peer = sock.recvfrom(9000)
        try:
            reply = dns_answer(data)
        except (IndexError, struct.error, UnicodeError):
            continue
        if reply:
            sock.sendto(reply, peer)


if __name__ == '__main__':
    threading.Thread(target=dns_loop, daemon=True).start()
    ThreadingHTTPServer((ADDR, 80), Handler).serve_forever()
