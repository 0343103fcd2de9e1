#!/usr/bin/env python3
"""Stand-in for SQL Server, which can't be had here: a small TDS 7.4 server on 127.0.0.1 that hands
every statement to SQLite, so that System.Data.SqlClient runs unchanged against it.

    python3 stubs/tds_server.py [--port 1433] [--db FILE] [SCRIPT.sql ...]

It runs each script on start, prints one line when it listens (--port 0 takes a free port), and
serves SQL batches and sp_executesql RPCs (INTN, FLTN and NVARCHAR parameters) with any login and
no TLS. Of what SQL Server does and SQLite doesn't, it adds only what the gateway's SQL needs:
statements with no ';' between them, datetime text brought to one form (yyyy-MM-dd HH:mm:ss.fff),
and @Name parameters bound by name. Python 3 standard library only."""
import argparse, re, socketserver, sqlite3, struct, sys, threading

PACKET = 4096
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # Latin1 general, case-insensitive, code page 1252
DATE = re.compile(r"(\d{4})-(\d{1,2})-(\d{1,2}) (\d{1,2}):(\d{1,2})(?::(\d{1,2})(?:\.(\d{1,3}))?)?")
TOKEN = re.compile(r"'(?:[^']|'')*'|\[[^\]]*\]|\"[^\"]*\"|--[^\n]*|/\*.*?\*/|\w+|\s+|.", re.S)
STARTS = {"INSERT", "UPDATE", "DELETE", "SELECT", "CREATE", "DROP"}
LOCK = threading.Lock()
DB = None


def as_date(value):
    """Datetime text in the one form that SQLite compares as SQL Server compares datetimes."""
    m = DATE.fullmatch(value.strip()) if isinstance(value, str) else None
    if not m:
        return value
    y, mo, d, h, mi, s, f = m.groups()
    return "%s-%02d-%02d %02d:%02d:%02d.%s" % (y, int(mo), int(d), int(h), int(mi), int(s or 0),
                                               (f or "0").ljust(3, "0"))


def split(sql):
    """A T-SQL batch as SQLite statements: split at ';' and before each statement keyword at the
    top level, with datetime literals brought to one form and comments dropped."""
    statements, current, depth, first, prev = [], [], 0, "", ""
    for tok in TOKEN.findall(sql):
        word = tok.upper()
        if depth == 0 and (tok == ";" or word in STARTS and first and not (
                word == "SELECT" and (first in ("INSERT", "CREATE") or prev in ("UNION", "ALL", "EXCEPT", "INTERSECT")))):
            statements.append("".join(current).strip())
            current, first, prev = [], "", ""
            if tok == ";":
                continue
        depth += (tok == "(") - (tok == ")")
        if tok.startswith("'"):
            tok = "'" + as_date(tok[1:-1]) + "'"
        elif tok.startswith("--") or tok.startswith("/*"):
            tok = " "
        current.append(tok)
        if not tok.isspace():
            first, prev = first or word, word
    statements.append("".join(current).strip())
    return [s for s in statements if s]


def b_varchar(text):
    data = text.encode("utf-16-le")
    return bytes([len(data) // 2]) + data


def us_varchar(text):
    data = text.encode("utf-16-le")
    return struct.pack("<H", len(data) // 2) + data


def token(kind, body):
    return bytes([kind]) + struct.pack("<H", len(body)) + body


def done(kind, status, count=None, command=0):
    return struct.pack("<BHHQ", kind, status | (0x10 if count is not None else 0), command, count or 0)


def error(message):
    return token(0xAA, struct.pack("<iBB", 50000, 1, 16) + us_varchar(message[:4000]) + b_varchar("tds_server")
                 + b_varchar("") + struct.pack("<i", 1))


def result_set(names, rows):
    """COLMETADATA and ROW tokens, each column typed from its values: int, float or nvarchar."""
    kinds, meta = [], struct.pack("<BH", 0x81, len(names))
    for i, name in enumerate(names):
        values = [row[i] for row in rows if row[i] is not None]
        if any(isinstance(v, (str, bytes)) for v in values):
            kinds.append("s")
            meta += struct.pack("<IHBH", 0, 1, 0xE7, 8000) + COLLATION
        elif any(isinstance(v, float) for v in values):
            kinds.append("f")
            meta += struct.pack("<IHBB", 0, 1, 0x6D, 8)
        else:
            kinds.append("q" if any(not -2 ** 31 <= v < 2 ** 31 for v in values) else "i")
            meta += struct.pack("<IHBB", 0, 1, 0x26, 8 if kinds[-1] == "q" else 4)
        meta += b_varchar(name[:128])
    body = b""
    for row in rows:
        body += b"\xd1"
        for value, kind in zip(row, kinds):
            if value is None:
                body += b"\xff\xff" if kind == "s" else b"\x00"
            elif kind == "s":
                data = str(value).encode("utf-16-le")[:8000]
                body += struct.pack("<H", len(data)) + data
            elif kind == "f":
                body += struct.pack("<Bd", 8, value)
            else:
                body += struct.pack("<Bq" if kind == "q" else "<Bi", 8 if kind == "q" else 4, value)
    return meta + body


def execute(sql, params, rpc):
    """Runs a batch, or the statement of an RPC, and answers its token stream. The first statement
    that SQLite refuses ends the batch with an ERROR token."""
    kind, out, failed = (0xFF if rpc else 0xFD), b"", 0
    statements = split(sql)
    with LOCK:
        for i, statement in enumerate(statements):
            more = 1 if rpc or i < len(statements) - 1 else 0
            try:
                cursor = DB.execute(statement, params)
                if cursor.description:
                    rows = cursor.fetchall()
                    out += result_set([d[0] for d in cursor.description], rows)
                    out += done(kind, more, len(rows), 0xC1)
                else:
                    out += done(kind, more, max(cursor.rowcount, 0))
            except (sqlite3.Error, ValueError) as e:
                failed = 2
                out += error(str(e)) + done(kind, 2 | (1 if rpc else 0))
                break
    if not statements and not rpc:
        out += done(kind, 0)
    if rpc:
        out += struct.pack("<Bi", 0x79, 0) + done(0xFE, failed)
    return out


def read_rpc(data):
    """The procedure and the parameters of an RPC request, past its ALL_HEADERS."""
    pos = struct.unpack_from("<I", data)[0]
    n = struct.unpack_from("<H", data, pos)[0]
    if n == 0xFFFF:
        proc, pos = struct.unpack_from("<H", data, pos + 2)[0], pos + 4
    else:
        proc, pos = data[pos + 2:pos + 2 + 2 * n].decode("utf-16-le"), pos + 2 + 2 * n
    pos += 2
    params = []
    while pos < len(data):
        n = data[pos]
        name, pos = data[pos + 1:pos + 1 + 2 * n].decode("utf-16-le"), pos + 2 + 2 * n
        kind, pos = data[pos], pos + 1
        if kind in (0x26, 0x6D):  # INTN, FLTN
            size, pos = data[pos + 1], pos + 2
            raw, pos = data[pos:pos + size], pos + size
            value = (None if not size else int.from_bytes(raw, "little", signed=True) if kind == 0x26
                     else struct.unpack("<d" if size == 8 else "<f", raw)[0])
        elif kind == 0xE7:  # NVARCHAR, or NVARCHAR(MAX) sent in chunks
            maxlen, pos = struct.unpack_from("<H", data, pos)[0], pos + 7
            if maxlen == 0xFFFF:
                total, pos, raw = struct.unpack_from("<Q", data, pos)[0], pos + 8, b""
                while total != 0xFFFFFFFFFFFFFFFF:
                    size, pos = struct.unpack_from("<I", data, pos)[0], pos + 4
                    if not size:
                        break
                    raw, pos = raw + data[pos:pos + size], pos + size
                value = None if total == 0xFFFFFFFFFFFFFFFF else raw.decode("utf-16-le")
            else:
                size, pos = struct.unpack_from("<H", data, pos)[0], pos + 2
                value = None if size == 0xFFFF else data[pos:pos + size].decode("utf-16-le")
                pos += 0 if size == 0xFFFF else size
        else:
            raise ValueError("parameter type 0x%02X is not served by the stand-in" % kind)
        params.append((name, value))
    return proc, params


def prelogin_reply():
    options = [(0, bytes([16, 0, 0, 0, 0, 0])), (1, b"\x02"), (2, b"\x00"), (4, b"\x00")]  # ENCRYPTION NOT_SUP
    head, body, offset = b"", b"", len(options) * 5 + 1
    for option, value in options:
        head += struct.pack(">BHH", option, offset + len(body), len(value))
        body += value
    return head + b"\xff" + body


def login_reply(data):
    at, count = struct.unpack_from("<HH", data, 68)
    database = data[at:at + 2 * count].decode("utf-16-le") or "master"
    return (token(0xE3, b"\x01" + b_varchar(database) + b_varchar(""))
            + token(0xE3, b"\x07\x05" + COLLATION + b"\x00")
            + token(0xAD, b"\x01\x74\x00\x00\x04" + b_varchar("tds_server") + bytes([16, 0, 0, 0]))
            + token(0xE3, b"\x04" + b_varchar(str(PACKET)) + b_varchar(str(PACKET)))
            + done(0xFD, 0))


class Handler(socketserver.BaseRequestHandler):
    def receive(self, size):
        data = b""
        while len(data) < size:
            chunk = self.request.recv(size - len(data))
            if not chunk:
                raise EOFError
            data += chunk
        return data

    def message(self):
        """One whole message: its type, whether the client asked to reset the connection, its data."""
        data, reset = b"", None
        while True:
            kind, status, length = struct.unpack(">BBH", self.receive(8)[:4])
            reset = bool(status & 0x18) if reset is None else reset
            data += self.receive(length - 8)
            if status & 1:
                return kind, reset, data

    def send(self, payload):
        size = PACKET - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)] or [b""]
        for i, chunk in enumerate(chunks):
            last = i == len(chunks) - 1
            self.request.sendall(struct.pack(">BBHHBB", 4, int(last), len(chunk) + 8, 0, (i + 1) % 256, 0) + chunk)

    def handle(self):
        try:
            while True:
                kind, reset, data = self.message()
                out = token(0xE3, b"\x12\x00\x00") if reset else b""
                if kind == 0x12:
                    out += prelogin_reply()
                elif kind == 0x10:
                    out += login_reply(data)
                elif kind == 0x01:
                    out += execute(data[struct.unpack_from("<I", data)[0]:].decode("utf-16-le"), {}, False)
                elif kind == 0x06:
                    out += done(0xFD, 0x20)
                elif kind == 0x03:
                    try:
                        proc, params = read_rpc(data)
                        if proc not in (10, "sp_executesql") or not params:
                            raise ValueError("only sp_executesql is served")
                        named = {name.lstrip("@"): as_date(value) for name, value in params[2:]}
                        out += execute(params[0][1], named, True)
                    except (ValueError, struct.error) as e:
                        out += error(str(e)) + done(0xFD, 2)
                else:
                    out += error("message type %d is not served by the stand-in" % kind) + done(0xFD, 2)
                self.send(out)
        except (EOFError, ConnectionError):
            pass


def main():
    global DB
    parser = argparse.ArgumentParser(description="Stand-in for SQL Server: TDS on 127.0.0.1, SQL run by SQLite.")
    parser.add_argument("--port", type=int, default=1433)
    parser.add_argument("--db", default="bems.db", help="the SQLite database file")
    parser.add_argument("scripts", nargs="*", help="SQL scripts run on start")
    args = parser.parse_args()
    DB = sqlite3.connect(args.db, isolation_level=None, check_same_thread=False)
    for path in args.scripts:
        with open(path, encoding="utf-8-sig") as f:
            for statement in split(f.read()):
                try:
                    DB.execute(statement)
                except sqlite3.Error as e:
                    print("%s: %s" % (path, e), file=sys.stderr)
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    server = socketserver.ThreadingTCPServer(("127.0.0.1", args.port), Handler)
    server.daemon_threads = True
    print("tds_server: listening on 127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
