#!/usr/bin/env python3
"""Stand-in for the QuavoTia update site: serves www/ (written by publish.py) over HTTPS on port
443 of this machine, with the self-signed quavotia.com certificate that trust.sh makes."""
import functools, http.server, os, ssl

here = os.path.dirname(os.path.abspath(__file__))
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=os.path.join(here, "www"))
server = http.server.ThreadingHTTPServer(("localhost", 443), handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(os.path.join(here, "quavotia.com.crt"), os.path.join(here, "quavotia.com.key"))
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
