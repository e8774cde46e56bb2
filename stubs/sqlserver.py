#!/usr/bin/env python3
"""Stand-in for SQL Server, which can't be had here: a plain TDS 7.4 server on a loopback port
that hands the SQL to SQLite, so that AccessDL (System.Data.SqlClient, Encrypt=false) runs.

- SQL batches: each statement's result set as COLMETADATA and ROW tokens (column types taken
  from the values: integer, float, text; a column of NULLs is text), then DONE with the row count.
  "CREATE PROCEDURE name [params] AS body" is kept; the body is SQLite SQL using @names.
- RPC requests: sp_executesql, and the kept procedures by name, with the call's parameters bound
  by name (Int, BigInt, Bit, Float, Decimal, NVarChar, VarChar, DateTime and NULL); an output
  parameter is answered with a RETURNVALUE token holding NULL, as SQLite has no variables.
- An SQLite error is answered with an ERROR token (SqlException); the server goes on serving.
All connections share one SQLite database file.

Usage: python3 sqlserver.py --db FILE [--port 1433]
With --port 0 a free port is taken; the first line printed is "listening on PORT".
"""
import argparse
import datetime
import re
import socketserver
import sqlite3
import struct
import threading

COLLATION = b"\x09\x04\xd0\x00\x34"  # Latin1_General_CI_AS
PACKET_SIZE = 4096
DONE_MORE, DONE_ERROR, DONE_COUNT, DONE_ATTN = 0x01, 0x02, 0x10, 0x20
SELECT = 0xC1
PROCEDURES = {}


def proc_key(name):
    """dbo.[Name] and name are the same procedure."""
    return re.sub(r"[\[\]]", "", name).split(".")[-1].lower()


def b_varchar(text):
    data = text.encode("utf-16-le")
    return bytes([len(data) // 2]) + data


def us_varchar(text):
    data = text.encode("utf-16-le")
    return struct.pack("<H", len(data) // 2) + data


def token_done(token, status, curcmd=0, count=0):
    return struct.pack("<BHHQ", token, status, curcmd, count)


def token_error(message, number=50000):
    body = struct.pack("<iBB", number, 1, 16) + us_varchar(message) + b_varchar("sqlserver-stub") + b_varchar("") + struct.pack("<i", 1)
    return struct.pack("<BH", 0xAA, len(body)) + body


def env_change(kind, new, old):
    body = bytes([kind]) + new + old
    return struct.pack("<BH", 0xE3, len(body)) + body


def login_ack():
    body = b"\x01" + bytes([0x74, 0x00, 0x00, 0x04]) + b_varchar("sqlserver-stub") + bytes([16, 0, 0, 0])
    return struct.pack("<BH", 0xAD, len(body)) + body


def result_set(names, rows):
    """COLMETADATA and ROW tokens; each column is bigint, float or nvarchar(max) by its values."""
    kinds = []
    for i in range(len(names)):
        values = [row[i] for row in rows if row[i] is not None]
        if values and all(isinstance(v, int) for v in values):
            kinds.append("int")
        elif values and all(isinstance(v, (int, float)) for v in values):
            kinds.append("float")
        else:
            kinds.append("text")
    out = bytearray(struct.pack("<BH", 0x81, len(names)))
    for name, kind in zip(names, kinds):
        info = {"int": b"\x26\x08", "float": b"\x6d\x08", "text": b"\xe7\xff\xff" + COLLATION}[kind]
        out += struct.pack("<IH", 0, 1) + info + b_varchar(name)
    for row in rows:
        out.append(0xD1)
        for value, kind in zip(row, kinds):
            if value is None:
                out += b"\x00" if kind != "text" else b"\xff" * 8
            elif kind == "int":
                out += struct.pack("<Bq", 8, value)
            elif kind == "float":
                out += struct.pack("<Bd", 8, float(value))
            else:
                data = (value.hex() if isinstance(value, bytes) else str(value)).encode("utf-16-le")
                out += struct.pack("<QI", len(data), len(data)) + data + (struct.pack("<I", 0) if data else b"")
    return bytes(out)


class Reader:
    def __init__(self, data, pos=0):
        self.data, self.pos = data, pos

    def take(self, n):
        chunk = self.data[self.pos:self.pos + n]
        self.pos += n
        return chunk

    def unpack(self, fmt):
        return struct.unpack(fmt, self.take(struct.calcsize(fmt)))[0]

    def plp(self):
        if self.unpack("<Q") == 0xFFFFFFFFFFFFFFFF:
            return None
        data = bytearray()
        while True:
            n = self.unpack("<I")
            if n == 0:
                return bytes(data)
            data += self.take(n)


def read_param(r):
    """One RPC parameter: (name, is_output, raw TYPE_INFO, null answer, value)."""
    name = r.take(r.unpack("B") * 2).decode("utf-16-le")
    status = r.unpack("B")
    start = r.pos
    kind = r.unpack("B")
    if kind in (0x26, 0x68, 0x6D, 0x6F):  # INTN, BITN, FLTN, DATETIMN
        r.take(1)
        info, null = r.data[start:r.pos], b"\x00"
        data = r.take(r.unpack("B"))
        if not data:
            value = None
        elif kind == 0x26:
            value = int.from_bytes(data, "little", signed=True)
        elif kind == 0x68:
            value = data[0]
        elif kind == 0x6D:
            value = struct.unpack("<d" if len(data) == 8 else "<f", data)[0]
        else:
            days, ticks = struct.unpack("<iI", data)
            moment = datetime.datetime(1900, 1, 1) + datetime.timedelta(days=days, milliseconds=ticks * 10 / 3)
            value = moment.isoformat(" ", "milliseconds")
    elif kind in (0x6A, 0x6C):  # DECIMALN, NUMERICN
        _, _, scale = r.take(3)
        info, null = r.data[start:r.pos], b"\x00"
        data = r.take(r.unpack("B"))
        value = None if not data else (1 if data[0] else -1) * int.from_bytes(data[1:], "little") / 10 ** scale
    elif kind in (0xE7, 0xA7):  # NVARCHAR, VARCHAR
        maxlen = r.unpack("<H")
        r.take(5)
        info = r.data[start:r.pos]
        if maxlen == 0xFFFF:
            null, data = b"\xff" * 8, r.plp()
        else:
            null, n = b"\xff\xff", r.unpack("<H")
            data = None if n == 0xFFFF else r.take(n)
        value = None if data is None else data.decode("utf-16-le" if kind == 0xE7 else "cp1252")
    elif kind == 0x1F:  # NULLTYPE
        info, null, value = b"\x26\x04", b"\x00", None
    else:
        raise ValueError(f"parameter {name}: TDS type 0x{kind:02x} is not supported")
    return name, bool(status & 1), bytes(info), null, value


class Session(socketserver.BaseRequestHandler):
    def recv_exact(self, n):
        data = bytearray()
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                raise ConnectionError
            data += chunk
        return bytes(data)

    def read_message(self):
        kind, payload = None, bytearray()
        while True:
            kind, status, length = struct.unpack(">BBH", self.recv_exact(4))
            self.recv_exact(4)
            payload += self.recv_exact(length - 8)
            if status & 1:
                return kind, bytes(payload)

    def send_message(self, kind, data):
        step = PACKET_SIZE - 8
        chunks = [data[i:i + step] for i in range(0, len(data), step)] or [b""]
        for i, chunk in enumerate(chunks):
            last = i == len(chunks) - 1
            self.request.sendall(struct.pack(">BBHHBB", kind, 1 if last else 0, len(chunk) + 8, 0, (i + 1) % 256, 0) + chunk)

    def handle(self):
        try:
            while True:
                kind, payload = self.read_message()
                if kind == 0x12:  # PRELOGIN: version, encryption NOT_SUP, instance, MARS off
                    options = [(0, bytes([16, 0, 0, 0, 0, 0])), (1, b"\x02"), (2, b"\x00"), (4, b"\x00")]
                    offset, head, body = 5 * len(options) + 1, b"", b""
                    for option, value in options:
                        head += struct.pack(">BHH", option, offset + len(body), len(value))
                        body += value
                    self.send_message(0x04, head + b"\xff" + body)
                elif kind == 0x10:  # LOGIN7
                    size = str(PACKET_SIZE)
                    self.send_message(0x04, env_change(4, b_varchar(size), b_varchar(size))
                                      + env_change(7, bytes([5]) + COLLATION, b"\x00")
                                      + login_ack() + token_done(0xFD, 0))
                elif kind == 0x01:  # SQL batch after ALL_HEADERS
                    sql = payload[struct.unpack("<I", payload[:4])[0]:].decode("utf-16-le")
                    self.send_message(0x04, self.run(sql, {}, 0xFD))
                elif kind == 0x03:  # RPC
                    self.send_message(0x04, self.rpc(payload))
                elif kind == 0x06:  # attention
                    self.send_message(0x04, token_done(0xFD, DONE_ATTN))
        except ConnectionError:
            pass

    def rpc(self, payload):
        r = Reader(payload, struct.unpack("<I", payload[:4])[0])
        n = r.unpack("<H")
        proc = "sp_executesql" if n == 0xFFFF and r.unpack("<H") == 10 else r.take(n * 2).decode("utf-16-le")
        r.take(2)
        try:
            params = []
            while r.pos < len(r.data) and r.data[r.pos] not in (0x80, 0xFF):
                params.append(read_param(r))
        except (ValueError, struct.error) as error:
            return token_error(str(error)) + token_done(0xFE, DONE_ERROR)
        first = 0  # sp_executesql's @stmt and @params are not the statement's own parameters
        if proc.lower() == "sp_executesql":
            sql, first = (params[0][4] if params else ""), 2
        else:
            sql = PROCEDURES.get(proc_key(proc))
            if sql is None:
                return token_error(f"Could not find stored procedure '{proc}'.", 2812) + token_done(0xFE, DONE_ERROR)
        out = self.run(sql, {name.lstrip("@"): value for name, _, _, _, value in params[first:]}, 0xFF)
        for ordinal, (name, is_output, info, null, _) in enumerate(params):
            if is_output and ordinal >= first:
                out += struct.pack("<BH", 0xAC, ordinal) + b_varchar(name) + b"\x01" + struct.pack("<IH", 0, 1) + info + null
        return out + token_done(0xFE, 0)

    def run(self, sql, values, done):
        """Runs each statement; a batch ends on a final DONE, a procedure's statements on DONEINPROC."""
        out, statement = bytearray(), ""
        created = re.match(r"\s*CREATE\s+PROC(?:EDURE)?\s+([\w.\[\]]+)(.*?)\bAS\b(.*)$", sql, re.I | re.S)
        if created:  # as in T-SQL, the rest of the batch is the procedure's body
            PROCEDURES[proc_key(created.group(1))] = created.group(3)
            return token_done(done, 0)
        for part in re.split(r"(;)", sql) + [";"]:
            statement += part
            if part != ";" or not sqlite3.complete_statement(statement):
                continue
            text, statement = statement.strip().rstrip(";").strip(), ""
            if not text:
                continue
            try:
                with self.server.lock:
                    cursor = self.server.db.execute(text, values)
                    rows = cursor.fetchall()
                if cursor.description:
                    out += result_set([c[0] for c in cursor.description], rows)
                    out += token_done(done, DONE_MORE | DONE_COUNT, SELECT, len(rows))
                else:
                    out += token_done(done, DONE_MORE | (DONE_COUNT if cursor.rowcount >= 0 else 0), 0, max(cursor.rowcount, 0))
            except sqlite3.Error as error:
                return bytes(out + token_error(str(error)) + token_done(done, DONE_ERROR))
        if done == 0xFD:
            out += token_done(0xFD, 0)
        return bytes(out)


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--db", required=True)
    parser.add_argument("--port", type=int, default=1433)
    args = parser.parse_args()
    server = Server(("127.0.0.1", args.port), Session)
    server.db = sqlite3.connect(args.db, isolation_level=None, check_same_thread=False)
    server.lock = threading.Lock()
    print(f"listening on {server.server_address[1]}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
