# Stand-in for Google's speech endpoint http://translate.google.com/translate_tts?tl=<lang>&q=<text>,
# reached as an HTTP proxy (http_proxy=http://127.0.0.1:<port>): answers an MP3 of q spoken in the
# language tl, made by espeak-ng (WAV) and lame (MP3); anything else is 404.
# Usage: python3 tts_server.py <port>   (port 0 picks a free one; the port is printed on stdout)
import os, signal, subprocess, sys, tempfile
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        if url.path != "/translate_tts":
            return self.send_error(404)
        query = parse_qs(url.query)
        lang = query.get("tl", [""])[0].lower()
        text = query.get("q", [""])[0].replace("\0", "")
        with tempfile.TemporaryDirectory() as tmp:
            wav, mp3 = os.path.join(tmp, "q.wav"), os.path.join(tmp, "q.mp3")
            speak = subprocess.run(["espeak-ng", "-v", lang, "-w", wav, "--stdin"], input=text.encode("utf-8"))
            if speak.returncode != 0:
                return self.send_error(400, "No voice for language " + lang)
            subprocess.run(["lame", "--quiet", wav, mp3], check=True)
            with open(mp3, "rb") as f:
                data = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "audio/mpeg")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


signal.signal(signal.SIGTERM, lambda *args: sys.exit(0))
with HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler) as server:
    print(server.server_address[1], flush=True)
    server.serve_forever()
