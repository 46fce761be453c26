#!/usr/bin/env python3
# Stand-in for the public DNS servers the program times (Cloudflare, Google, Quad9, OpenDNS and the
# line's own resolver): a UDP DNS server on 127.0.0.1:53. It answers each A question with one address
# made from the asked name (in 198.18.0.0/15, the range kept for benchmarks), echoing the query's id and
# question; other types get an empty answer, a malformed query none. It also stands for the data
# centres' edges that the network check times: a TCP listener on 127.0.0.1:443 that accepts and closes.
# Usage: python3 dns.py [PORT]
import hashlib, socket, struct, sys, threading

def answer(q):
    if len(q) < 12:
        return None
    qid, flags, qd = struct.unpack(">HHH", q[:6])
    if qd != 1 or flags & 0x8000:
        return None
    i, labels = 12, []
    while i < len(q) and q[i]:
        n = q[i]
        labels.append(q[i + 1:i + 1 + n].decode("ascii", "replace").lower())
        i += 1 + n
    if i + 5 > len(q):
        return None
    qtype, qclass = struct.unpack(">HH", q[i + 1:i + 5])
    question = q[12:i + 5]
    rd = flags & 0x0100
    if qtype != 1 or qclass != 1:
        return struct.pack(">HHHHHH", qid, 0x8080 | rd, 1, 0, 0, 0) + question
    h = hashlib.sha1(".".join(labels).encode()).digest()
    addr = bytes([198, 18 + (h[0] & 1), h[1], h[2]])
    rr = struct.pack(">HHHIH", 0xC00C, 1, 1, 60, 4) + addr
    return struct.pack(">HHHHHH", qid, 0x8080 | rd, 1, 1, 0, 0) + question + rr

def edges():
    t = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    t.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    t.bind(("127.0.0.1", 443))
    t.listen(16)
    while True:
        t.accept()[0].close()

threading.Thread(target=edges, daemon=True).start()
s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
s.bind(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 53))
while True:
    data, peer = s.recvfrom(512)
    r = answer(data)
    if r:
        s.sendto(r, peer)
