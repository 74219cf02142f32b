#!/usr/bin/env python3
"""A stand-in for the Exchange server, for trying and testing the program: not a real Exchange server.

Usage: exchange_server.py MAILDIR (as root, for port 443). It serves HTTPS on localhost:443 with a
self-signed certificate made by openssl at start, asks for Basic credentials and takes the user name
as the sender (no password is checked), answers autodiscover with its own EWS address, and delivers
each CreateItem message as a text file to MAILDIR/RECIPIENT/inbox/ and a copy to MAILDIR/SENDER/sentitems/.
"""
import base64, os, ssl, subprocess, sys, tempfile, time
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape

TYPES = '{http://schemas.microsoft.com/exchange/services/2006/types}'
MESSAGES = 'http://schemas.microsoft.com/exchange/services/2006/messages'
DEFERRED_SEND_TIME = 0x3FEF
AUTODISCOVER = ('<?xml version="1.0" encoding="utf-8"?><Autodiscover xmlns="http://schemas.microsoft.com/exchange/'
                'autodiscover/responseschema/2006"><Response xmlns="http://schemas.microsoft.com/exchange/autodiscover/'
                'outlook/responseschema/2006a"><User><AutoDiscoverSMTPAddress>{user}</AutoDiscoverSMTPAddress></User>'
                '<Account><AccountType>email</AccountType><Action>settings</Action><Protocol><Type>EXCH</Type>'
                '<EwsUrl>https://{host}/EWS/Exchange.asmx</EwsUrl></Protocol></Account></Response></Autodiscover>')
CREATE_ITEM = ('<?xml version="1.0" encoding="utf-8"?><s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/">'
               '<s:Body><m:CreateItemResponse xmlns:m="' + MESSAGES + '"><m:ResponseMessages>'
               '<m:CreateItemResponseMessage ResponseClass="{result}">{text}<m:ResponseCode>{code}</m:ResponseCode>'
               '</m:CreateItemResponseMessage></m:ResponseMessages></m:CreateItemResponse></s:Body></s:Envelope>')


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        auth = self.headers.get('Authorization', '')
        if not auth.startswith('Basic '):
            self.send_response(401)
            self.send_header('WWW-Authenticate', 'Basic realm="Exchange"')
            self.send_header('Content-Length', '0')
            self.end_headers()
            return
        user = base64.b64decode(auth[6:]).decode().split(':', 1)[0]
        path = self.path.lower()
        if path == '/autodiscover/autodiscover.xml':
            self.answer(AUTODISCOVER.format(user=escape(user), host=escape(self.headers['Host'])))
        elif path == '/ews/exchange.asmx':
            self.answer(self.create_item(user, ET.fromstring(body)))
        else:
            self.send_error(404)

    def create_item(self, sender, envelope):
        for message in envelope.iter(TYPES + 'Message'):
            recipients = [e.text or '' for e in message.iter(TYPES + 'EmailAddress')]
            if not recipients or '' in recipients:
                return CREATE_ITEM.format(result='Error', code='ErrorInvalidRecipients',
                                          text='<m:MessageText>Each recipient needs an address.</m:MessageText>')
            deferred = ''
            for prop in message.iter(TYPES + 'ExtendedProperty'):
                if int(prop.find(TYPES + 'ExtendedFieldURI').get('PropertyTag'), 0) == DEFERRED_SEND_TIME:
                    deferred = prop.findtext(TYPES + 'Value')
            text = (f'From: {sender}\nTo: {", ".join(recipients)}\nSubject: {message.findtext(TYPES + "Subject", "")}\n'
                    f'X-Deferred-Send-Time: {deferred}\n\n{message.findtext(TYPES + "Body", "")}')
            name = f'{time.time_ns()}.eml'
            for owner, folder in [(r, 'inbox') for r in recipients] + [(sender, 'sentitems')]:
                os.makedirs(os.path.join(MAILDIR, owner, folder), exist_ok=True)
                with open(os.path.join(MAILDIR, owner, folder, name), 'w', encoding='utf-8') as f:
                    f.write(text)
        return CREATE_ITEM.format(result='Success', code='NoError', text='')

    def answer(self, xml):
        data = xml.encode('utf-8')
        self.send_response(200)
        self.send_header('Content-Type', 'text/xml; charset=utf-8')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == '__main__':
    MAILDIR = os.path.abspath(sys.argv[1])
    keys = tempfile.mkdtemp()
    cert, key = os.path.join(keys, 'cert.pem'), os.path.join(keys, 'key.pem')
    subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '30', '-subj', '/CN=localhost',
                    '-keyout', key, '-out', cert], check=True, capture_output=True)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server = ThreadingHTTPServer(('localhost', 443), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print('Exchange stand-in on https://localhost:443, mail in', MAILDIR, flush=True)
    server.serve_forever()
