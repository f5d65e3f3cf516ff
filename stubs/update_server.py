"""Stand-in for the product's download servers, for trying updates on this machine.

Usage: python3 stubs/update_server.py INSTALLER VERSION NOTES [PORT]
Writes the manifest for INSTALLER (product id, version, size, SHA-256, notes) into a temporary
folder next to a copy of INSTALLER, and serves both on http://127.0.0.1:PORT/ (default 8765) under
the names UpdateClient asks for. Start a second one on another port to stand in for the mirror.
"""
import functools, hashlib, http.server, json, os, shutil, sys, tempfile

# The same values as UpdateClient.ProductId, UpdateClient.ManifestName and UpdateClient.InstallerName.
PRODUCT_ID = "ExampleMaker.PacienciaAcessivel"
MANIFEST_NAME = "PacienciaAcessivel-Novidades.json"
INSTALLER_NAME = "PacienciaAcessivel-Setup.exe"

installer, version, notes = sys.argv[1:4]
port = int(sys.argv[4]) if len(sys.argv) > 4 else 8765
folder = tempfile.mkdtemp(prefix="paciencia-update-")
shutil.copyfile(installer, os.path.join(folder, INSTALLER_NAME))
data = open(installer, "rb").read()
manifest = {"ProductId": PRODUCT_ID, "Version": version, "Size": len(data), "Sha256": hashlib.sha256(data).hexdigest(), "Notes": notes}
with open(os.path.join(folder, MANIFEST_NAME), "w", encoding="utf-8") as file:
    json.dump(manifest, file, ensure_ascii=False)
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
server = http.server.ThreadingHTTPServer(("127.0.0.1", port), handler)
print(f"Serving {MANIFEST_NAME} and {INSTALLER_NAME} from {folder} on http://127.0.0.1:{port}/", flush=True)
try:
    server.serve_forever()
except KeyboardInterrupt:
    pass
