"""Stand-in for DeskMate's update site and download hosts, which can't be reached here.
A proxy on 127.0.0.1 that answers CONNECT for any host, ends TLS itself with the given
certificate and serves the files of one folder. Usage: site.py PORT FOLDER CERT KEY"""
import functools, ssl, sys
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer

port, folder, cert, key = sys.argv[1:5]
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(cert, key)


class Handler(SimpleHTTPRequestHandler):
    def do_CONNECT(self):
        self.send_response(200)
        self.end_headers()
        self.request = tls.wrap_socket(self.connection, server_side=True)
        self.setup()
        self.close_connection = False


ThreadingHTTPServer(("127.0.0.1", int(port)), functools.partial(Handler, directory=folder)).serve_forever()
