# Hace del sitio del tiempo (www.clima-local.example): un proxy HTTP en 127.0.0.1 que responde el
# CONNECT a ese sitio con TLS y sirve /tiempo/lugares.txt y /tiempo/escena/<lugar> desde stubs/lugares.txt.
# Uso: python3 sitio.py CERTIFICADO CLAVE; escribe su puerto en la salida y cada pedido en stderr.
import html, os, ssl, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

SITIO = "www.clima-local.example"
DATOS = os.path.join(os.path.dirname(os.path.abspath(__file__)), "lugares.txt")
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(sys.argv[1], sys.argv[2])


def lugares():
    with open(DATOS, encoding="utf-8") as f:
        pares = [l.strip().split("|") for l in f]
    return {p[0]: p[1] for p in pares if len(p) == 2 and p[0]}


class Sitio(BaseHTTPRequestHandler):
    def do_CONNECT(self):
        if self.path != SITIO + ":443":
            self.send_error(403)
            return
        self.send_response(200)
        self.end_headers()
        self.connection = tls.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb", buffering=0)
        self.close_connection = False

    def do_GET(self):
        ruta = urlsplit(self.path)
        lista = lugares()
        if ruta.path == "/tiempo/lugares.txt":
            self.responder("text/plain", open(DATOS, "rb").read())
        elif ruta.path.startswith("/tiempo/escena/") and ruta.path[15:] in lista:
            nombre = html.escape(lista[ruta.path[15:]])
            idioma = parse_qs(ruta.query).get("lang", ["es"])[0]
            self.responder("text/html", ("<!doctype html><meta charset='utf-8'><title>%s</title>"
                "<h1 style='font-size:10vw'>%s</h1><p>Idioma: %s</p>" % (nombre, nombre, html.escape(idioma))).encode())
        else:
            self.send_error(404)

    def responder(self, tipo, cuerpo):
        self.send_response(200)
        self.send_header("Content-Type", tipo + "; charset=utf-8")
        self.send_header("Content-Length", str(len(cuerpo)))
        self.end_headers()
        self.wfile.write(cuerpo)


class Servidor(ThreadingHTTPServer):
    def handle_error(self, pedido, direccion):
        if not isinstance(sys.exc_info()[1], OSError):  # el navegador corta conexiones a medias
            super().handle_error(pedido, direccion)


servidor = Servidor(("127.0.0.1", 0), Sitio)
print(servidor.server_address[1], flush=True)
servidor.serve_forever()
