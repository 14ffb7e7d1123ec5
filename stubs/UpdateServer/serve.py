# A stand-in for the vendor's update server, written for this project because the real one cannot
# be reached. Serves, on loopback only, the update XML (/wlpc_vers.xml) and the update zip
# (/WebLinkPCUpdate.zip), both made in memory at start from the files kept beside this script.
# Usage: python3 serve.py PORT VERSION
import http.server
import io
import os
import sys
import zipfile

port, version = int(sys.argv[1]), sys.argv[2]
here = os.path.dirname(os.path.abspath(__file__))
with open(os.path.join(here, "wlpc_vers.xml")) as f:
    xml = f.read().replace("{version}", version).replace("{port}", str(port))
zip_data = io.BytesIO()
with zipfile.ZipFile(zip_data, "w") as z:
    z.write(os.path.join(here, "WebLinkPCSetup.exe.txt"), "WebLinkPCSetup.exe")
    z.write(os.path.join(here, "setup.iss"), "setup.iss")
files = {"/wlpc_vers.xml": xml.encode(), "/WebLinkPCUpdate.zip": zip_data.getvalue()}


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body = files.get(self.path)
        if body is None:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = http.server.HTTPServer(("127.0.0.1", port), Handler)
print("Serving http://127.0.0.1:%d/wlpc_vers.xml" % port, flush=True)
server.serve_forever()
