# Stand-in for the data server's quarterly income statement pages (zcq_<id>.asp.htm), for runs on this
# machine through a proxy setting. Usage: python3 server.py PORT; each page is rendered from <id>.txt
# beside this file: line 1 the eight periods, then one line of eight values per item, newest first.
import os, re, sys
from http.server import BaseHTTPRequestHandler, HTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))


class Pages(BaseHTTPRequestHandler):
    def do_GET(self):
        found = re.search(r'zcq_(\w+)\.asp\.htm$', self.path)
        data = found and os.path.join(HERE, found.group(1) + '.txt')
        if not data or not os.path.isfile(data):
            return self.send_error(404)
        with open(data, encoding='utf-8') as f:
            periods, *rows = [line.split() for line in f]
        page = '<table><tr><td>期別</td>' + ''.join('<td class="t2">%s</td>' % p for p in periods) + '</tr>'
        for row in rows:
            page += '<tr>' + ''.join('<td class="%s">%s</td>' % ('t3r1' if v.startswith('-') else 't3n1', v) for v in row) + '</tr>'
        body = (page + '</table>').encode('utf-8')
        self.send_response(200)
        self.send_header('Content-Type', 'text/html; charset=utf-8')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(('127.0.0.1', int(sys.argv[1])), Pages).serve_forever()
