#!/usr/bin/env python3
"""Stand-in for the project's file-hosting site, which the update check asks. It serves a folder of
releases laid out <root>/<project>/files/<version>/<file> on 127.0.0.1:<port>, reached as the HTTP
proxy (http_proxy/https_proxy=http://127.0.0.1:<port>):
  GET http://sourceforge.net/projects/<project>/  a page with a download link per file, newest version first
  CONNECT sourceforge.net:443, then TLS with <cert.pem>/<key.pem>, then
  GET /api/file/index/project-name/<project>/path/<version>%252F<folder>/rss  a feed with a link per file
Anything else: 404.
Usage: server.py <port> <root> <cert.pem> <key.pem>"""
import http.server, os, re, ssl, sys, urllib.parse

nPort, sRoot = int(sys.argv[1]), sys.argv[2]
tlsContext = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tlsContext.load_cert_chain(sys.argv[3], sys.argv[4])


def Files(sFolder):
    return sorted(f for f in os.listdir(sFolder) if os.path.isfile(os.path.join(sFolder, f))) if os.path.isdir(sFolder) else []


def VersionKey(sVersion):
    return [(0, int(s), '') if s.isdigit() else (1, 0, s) for s in re.split(r'(\d+)', sVersion)]


class Handler(http.server.BaseHTTPRequestHandler):
    def do_CONNECT(self):
        if self.path != 'sourceforge.net:443':
            return self.send_error(404)
        self.send_response(200)
        self.end_headers()
        self.wfile.flush()
        Handler(tlsContext.wrap_socket(self.connection, server_side=True), self.client_address, self.server)
        self.close_connection = True

    def finish(self):
        try:
            super().finish()
        except OSError:
            pass

    def do_GET(self):
        mPage = re.fullmatch(r'http://sourceforge\.net/projects/([^/]+)/', self.path)
        mFeed = re.fullmatch(r'/api/file/index/project-name/([^/]+)/path/([^/]+)%252F([^/]+)/rss', self.path)
        if mPage:
            sProject = urllib.parse.unquote(mPage.group(1))
            sFiles = os.path.join(sRoot, sProject, 'files')
            lsLinks = ['<a href="http://sourceforge.net/projects/%s/files/%s/%s/download">%s</a>' % (
                sProject, urllib.parse.quote(sVersion), urllib.parse.quote(sFile), sFile)
                for sVersion in sorted(os.listdir(sFiles) if os.path.isdir(sFiles) else [], key=VersionKey, reverse=True)
                for sFile in Files(os.path.join(sFiles, sVersion))]
            self.Answer('text/html', '<html><body>\n%s\n</body></html>\n' % '\n'.join(lsLinks))
        elif mFeed and isinstance(self.connection, ssl.SSLSocket):
            sProject, sVersion, sFolder = (urllib.parse.unquote(s) for s in mFeed.groups())
            lsItems = ['<item><link>https://sourceforge.net/projects/%s/files/%s/%s/%s/download</link></item>' % (
                sProject, urllib.parse.quote(sVersion), urllib.parse.quote(sFolder), urllib.parse.quote(sFile))
                for sFile in Files(os.path.join(sRoot, sProject, 'files', sVersion, sFolder))]
            self.Answer('application/rss+xml', '<?xml version="1.0"?>\n<rss version="2.0"><channel>\n%s\n</channel></rss>\n' % '\n'.join(lsItems))
        else:
            self.send_error(404)

    def Answer(self, sType, sBody):
        abBody = sBody.encode('utf-8')
        self.send_response(200)
        self.send_header('Content-Type', sType + '; charset=utf-8')
        self.send_header('Content-Length', str(len(abBody)))
        self.end_headers()
        self.wfile.write(abBody)


server = http.server.ThreadingHTTPServer(('127.0.0.1', nPort), Handler)
print('listening on 127.0.0.1:%d' % nPort, flush=True)
server.serve_forever()
