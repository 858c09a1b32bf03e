#!/usr/bin/env python3
"""Stand-in for the IMKeyDelivery web service: answers the SOAP call IMKeyDeliverySuccess on 127.0.0.1:--port,
appends each report's fields (tab-separated, in call order) to --journal and answers true."""
import argparse, xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, HTTPServer

p = argparse.ArgumentParser()
p.add_argument('--port', type=int, default=8081)
p.add_argument('--journal', required=True)
a = p.parse_args()
NS = 'http://tempuri.org/'


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        call = ET.fromstring(self.rfile.read(int(self.headers['Content-Length']))).find('.//{%s}IMKeyDeliverySuccess' % NS)
        with open(a.journal, 'a') as journal:
            journal.write('\t'.join(e.text or '' for e in call) + '\n')
        body = ('<Envelope xmlns="http://schemas.xmlsoap.org/soap/envelope/"><Body><IMKeyDeliverySuccessResponse xmlns="%s">'
                '<IMKeyDeliverySuccessResult>true</IMKeyDeliverySuccessResult></IMKeyDeliverySuccessResponse></Body></Envelope>' % NS).encode()
        self.send_response(200)
        self.send_header('Content-Type', 'text/xml; charset=utf-8')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(('127.0.0.1', a.port), Handler).serve_forever()
