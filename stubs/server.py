#!/usr/bin/env python3
"""Stand-in for the LorsaVia server, for running and testing the program on this machine.

The real server runs the shops' panel and sends orders to every activated computer; it is not
rebuilt here. This one keeps its state in memory, prints one line per event and serves, under
http://localhost:PORT/lorsavia, the calls the program makes plus a few of the panel's, for trying it:
  POST /api/panel/code {"location"}            -> {"code"}   a new activation code, good once
  POST /api/panel/order {"code", "printer", "pdf", "color", "duplex", "landscape", "paper"} -> {"id"}
  POST /api/panel/revoke                       every token issued so far is refused from then on
  GET  /painel                                 the activated computers and the orders

Usage: python3 stubs/server.py [--port 3000]   (port 0 takes a free one; the first line printed
is the server's address)
"""
import argparse
import json
import os
import secrets
import string
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PREFIX = '/lorsavia'
lock = threading.Lock()
codes = {}       # activation code -> location
tokens = {}      # token -> {"location", "version", "printers"}
orders = []      # {"id", "code", "printer", "pdf", "color", "duplex", "landscape", "paper", "state", "error"}


def log(msg):
    print(msg, flush=True)


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def reply(self, status, body, kind='application/json'):
        data = body if isinstance(body, bytes) else json.dumps(body, ensure_ascii=False).encode('utf-8')
        self.send_response(status)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        n = int(self.headers.get('Content-Length') or 0)
        try:
            return json.loads(self.rfile.read(n) or b'{}')
        except ValueError:
            return {}

    def do_GET(self):
        self.route('GET')

    def do_POST(self):
        self.route('POST')

    def route(self, method):
        path = self.path.split('?')[0]
        if not path.startswith(PREFIX + '/'):
            return self.reply(404, {'error': 'não encontrado'})
        path = path[len(PREFIX):]
        with lock:
            if path.startswith('/api/agent/') and path != '/api/agent/activate':
                auth = self.headers.get('Authorization') or ''
                computer = tokens.get(auth[len('Bearer '):]) if auth.startswith('Bearer ') else None
                if computer is None:
                    log('recusado: %s %s' % (method, path))
                    return self.reply(401, {'error': 'Chave recusada.'})
                return self.agent(method, path, computer)
            return self.panel(method, path)

    def agent(self, method, path, computer):
        if method == 'POST' and path == '/api/agent/heartbeat':
            b = self.body()
            computer['version'] = b.get('version')
            computer['printers'] = b.get('printers') or []
            log('heartbeat: %s, %d impressora(s)' % (computer['location'], len(computer['printers'])))
            return self.reply(200, {})
        if method == 'GET' and path == '/api/agent/latest2':
            return self.reply(200, {})
        if method == 'GET' and path == '/api/agent/next':
            for o in orders:
                if o['state'] == 'aguardando':
                    o['state'] = 'imprimindo'
                    log('pedido %s enviado a %s' % (o['code'], computer['location']))
                    return self.reply(200, {'id': o['id'], 'code': o['code'], 'printer': o['printer'],
                                            'file': '/api/agent/file/%d' % o['id'], 'color': o['color'],
                                            'duplex': o['duplex'], 'landscape': o['landscape'], 'paper': o['paper']})
            return self.reply(200, {})
        if method == 'GET' and path.startswith('/api/agent/file/'):
            o = find(path[len('/api/agent/file/'):])
            if o is None or not os.path.isfile(o['pdf']):
                return self.reply(404, {'error': 'arquivo não encontrado'})
            with open(o['pdf'], 'rb') as f:
                return self.reply(200, f.read(), 'application/pdf')
        if method == 'POST' and path == '/api/agent/result':
            b = self.body()
            o = find(b.get('id'))
            if o is None:
                return self.reply(404, {'error': 'pedido não encontrado'})
            o['state'] = 'impresso' if b.get('ok') else 'falhou'
            o['error'] = None if b.get('ok') else b.get('error')
            log('pedido %s: %s%s' % (o['code'], o['state'], ' (%s)' % o['error'] if o['error'] else ''))
            return self.reply(200, {})
        return self.reply(404, {'error': 'não encontrado'})

    def panel(self, method, path):
        if method == 'POST' and path == '/api/agent/activate':
            code = str(self.body().get('code') or '').strip().upper()
            location = codes.pop(code, None)
            if location is None:
                log('ativação recusada: %r' % code)
                return self.reply(400, {'error': 'Código inválido ou já usado.'})
            token = secrets.token_hex(16)
            tokens[token] = {'location': location, 'version': None, 'printers': []}
            log('computador ativado no ponto %s' % location)
            return self.reply(200, {'token': token, 'location': location})
        if method == 'POST' and path == '/api/panel/code':
            location = self.body().get('location') or 'Ponto de teste'
            code = ''.join(secrets.choice(string.ascii_uppercase + string.digits) for _ in range(6))
            codes[code] = location
            log('código %s gerado para %s' % (code, location))
            return self.reply(200, {'code': code})
        if method == 'POST' and path == '/api/panel/order':
            b = self.body()
            o = {'id': len(orders) + 1, 'code': b.get('code') or str(len(orders) + 1), 'printer': b.get('printer'),
                 'pdf': b.get('pdf'), 'color': bool(b.get('color')), 'duplex': bool(b.get('duplex')),
                 'landscape': bool(b.get('landscape')), 'paper': b.get('paper') or 'A4',
                 'state': 'aguardando', 'error': None}
            orders.append(o)
            log('pedido %s na fila para %s' % (o['code'], o['printer']))
            return self.reply(200, {'id': o['id']})
        if method == 'POST' and path == '/api/panel/revoke':
            tokens.clear()
            log('todas as chaves revogadas')
            return self.reply(200, {})
        if method == 'GET' and path in ('/painel', '/painel/'):
            return self.reply(200, {'computers': [{k: c[k] for k in ('location', 'version', 'printers')} for c in tokens.values()],
                                    'orders': orders})
        return self.reply(404, {'error': 'não encontrado'})


def find(order_id):
    return next((o for o in orders if str(o['id']) == str(order_id)), None)


def main():
    ap = argparse.ArgumentParser(description='Stand-in for the LorsaVia server.')
    ap.add_argument('--port', type=int, default=3000)
    port = ap.parse_args().port
    server = ThreadingHTTPServer(('127.0.0.1', port), Handler)
    log('http://localhost:%d%s' % (server.server_address[1], PREFIX))
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == '__main__':
    main()
