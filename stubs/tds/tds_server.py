#!/usr/bin/env python3
# Stand-in for Microsoft SQL Server, for this machine only (not part of the product): a small TDS 7.x
# server on 127.0.0.1 that runs the T-SQL the Quameno programs send on SQLite, one database file per
# database name. Python 3 standard library only.
"""TDS (MS-TDS 7.x) stand-in for SQL Server on SQLite.

Usage:
  python3 stubs/tds/tds_server.py [--serve] [--port 1433] [--data DIR]
      Listens on 127.0.0.1 (no TLS: pre-login answers ENCRYPT_NOT_SUP), prints one line
      "tds stand-in: ready on 127.0.0.1:PORT ..." when it accepts connections.
  python3 stubs/tds/tds_server.py --load DBNAME FILE.sql [--data DIR]
      (Re)creates DIR/DBNAME.db from a T-SQL script (batches split on GO lines); exit code 1 when a
      batch failed (each failure is printed).

Environment: TDS_STUB_PORT (1433), TDS_STUB_DATA (stubs/tds/data), TDS_STUB_LOG=1 (each batch and
its SQLite form to stderr), TDS_STUB_WINDOWS_USER (login name shown for Windows/Kerberos logins).

Logins: an SQL login must match a "login password" line of stubs/tds/logins.txt, otherwise it is
refused with SQL Server's error 18456 ("Login failed for user '<login>'."); a Windows (SSPI) login is
accepted with whatever token the client sends (Mono sends a Kerberos/SPNEGO token; its realm and
service name are logged).
A database name without a file DIR/<name>.db gives SQL Server's "Cannot open database" error.
SqlDependency.Start gets a database with Service Broker enabled and a queue that never delivers
(WAITFOR(RECEIVE ...) answers no rows after its TIMEOUT).
Values are kept in SQLite as: integers, REAL for decimal/float, text for strings, datetimes as
'YYYY-MM-DD HH:MM:SS.fff' text, bit as 0/1, binary as BLOB. Column types of results come from the
declared T-SQL types of the source columns (kept as SQLite declared types) and from the expressions.
"""

import datetime
import decimal
import functools
import math
import os
import re
import select
import socket
import socketserver
import sqlite3
import struct
import sys
import threading
import traceback
import unicodedata
import uuid
import xml.etree.ElementTree as ET
import zlib

HERE = os.path.dirname(os.path.abspath(__file__))
LOG = os.environ.get('TDS_STUB_LOG', '') not in ('', '0')


def log(msg):
    sys.stderr.write('tds stand-in: %s\n' % msg)
    sys.stderr.flush()


class SqlError(Exception):
    """An error to send as a TDS ERROR token."""

    def __init__(self, msg, number=50000, cls=16, state=1):
        Exception.__init__(self, msg)
        self.msg = msg
        self.number = number
        self.cls = cls
        self.state = state


# ---------------------------------------------------------------------------------------------
# Dates
# ---------------------------------------------------------------------------------------------

DT_RE = re.compile(r'^\s*(\d{4})[-./](\d{1,2})[-./](\d{1,2})\.?(?:[ T]+(\d{1,2}):(\d{1,2})'
                   r'(?::(\d{1,2})(?:[.,:](\d{1,7}))?)?\s*([AaPp][Mm])?)?\s*(?:Z)?$')
DT8_RE = re.compile(r'^\s*(\d{4})(\d{2})(\d{2})(?:[ T]+(\d{1,2}):(\d{2})(?::(\d{2})(?:\.(\d{1,7}))?)?)?\s*$')
TIME_RE = re.compile(r'^\s*(\d{1,2}):(\d{2})(?::(\d{2})(?:\.(\d{1,7}))?)?\s*([AaPp][Mm])?\s*$')
DMY_RE = re.compile(r'^\s*(\d{1,2})[./](\d{1,2})[./](\d{4})\.?(?:\s+(\d{1,2}):(\d{2})(?::(\d{2}))?)?\s*$')
BASE_DATE = datetime.datetime(1900, 1, 1)


def fmt_dt(d):
    return '%04d-%02d-%02d %02d:%02d:%02d.%03d' % (d.year, d.month, d.day, d.hour, d.minute,
                                                    d.second, d.microsecond // 1000)


def _mk(y, mo, d, h=None, mi=None, s=None, frac=None, ampm=None):
    h = int(h or 0)
    if ampm:
        if ampm.lower() == 'pm' and h < 12:
            h += 12
        elif ampm.lower() == 'am' and h == 12:
            h = 0
    us = int((frac or '0').ljust(6, '0')[:6])
    return datetime.datetime(int(y), int(mo), int(d), h, int(mi or 0), int(s or 0), us)


def parse_dt(v):
    """A value as SQL Server would read it as a datetime; None when it is no date."""
    if v is None:
        return None
    if isinstance(v, datetime.datetime):
        return v
    if isinstance(v, datetime.date):
        return datetime.datetime(v.year, v.month, v.day)
    if isinstance(v, bool):
        v = int(v)
    if isinstance(v, (int, float)):
        return BASE_DATE + datetime.timedelta(days=v)
    if isinstance(v, bytes):
        return None
    s = str(v)
    try:
        m = DT_RE.match(s)
        if m:
            return _mk(*m.groups())
        m = DT8_RE.match(s)
        if m:
            return _mk(*m.groups())
        m = DMY_RE.match(s)
        if m:
            d, mo, y, h, mi, sec = m.groups()
            return _mk(y, mo, d, h, mi, sec)
        m = TIME_RE.match(s)
        if m:
            h, mi, sec, frac, ampm = m.groups()
            return _mk(1900, 1, 1, h, mi, sec, frac, ampm)
    except ValueError:
        return None
    return None


def need_dt(v):
    d = parse_dt(v)
    if d is None and v is not None:
        raise SqlError('Conversion failed when converting date and/or time from character string.', 241)
    return d


def norm_date_literal(s):
    """'2018.07.01' style literals become the stored form '2018-07-01 00:00:00.000'."""
    m = DT_RE.match(s)
    if m and len(s.strip()) >= 8:
        try:
            return fmt_dt(_mk(*m.groups()))
        except ValueError:
            return s
    return s


DATEPARTS = {
    'year': 'year', 'yy': 'year', 'yyyy': 'year', 'quarter': 'quarter', 'qq': 'quarter', 'q': 'quarter',
    'month': 'month', 'mm': 'month', 'm': 'month', 'dayofyear': 'dayofyear', 'dy': 'dayofyear',
    'y': 'dayofyear', 'day': 'day', 'dd': 'day', 'd': 'day', 'week': 'week', 'wk': 'week', 'ww': 'week',
    'weekday': 'weekday', 'dw': 'weekday', 'w': 'weekday', 'hour': 'hour', 'hh': 'hour',
    'minute': 'minute', 'mi': 'minute', 'n': 'minute', 'second': 'second', 'ss': 'second', 's': 'second',
    'millisecond': 'millisecond', 'ms': 'millisecond',
}


def _part(p):
    k = DATEPARTS.get(str(p).lower())
    if not k:
        raise SqlError("'%s' is not a recognized datepart option." % p, 155)
    return k


def add_months(d, n):
    m = d.month - 1 + n
    y = d.year + m // 12
    m = m % 12 + 1
    import calendar
    day = min(d.day, calendar.monthrange(y, m)[1])
    return d.replace(year=y, month=m, day=day)


def f_dateadd(part, n, v):
    if n is None or v is None:
        return None
    d = need_dt(v)
    p = _part(part)
    n = int(float(n))
    if p == 'year':
        d = add_months(d, 12 * n)
    elif p == 'quarter':
        d = add_months(d, 3 * n)
    elif p == 'month':
        d = add_months(d, n)
    elif p in ('day', 'dayofyear', 'weekday'):
        d = d + datetime.timedelta(days=n)
    elif p == 'week':
        d = d + datetime.timedelta(weeks=n)
    elif p == 'hour':
        d = d + datetime.timedelta(hours=n)
    elif p == 'minute':
        d = d + datetime.timedelta(minutes=n)
    elif p == 'second':
        d = d + datetime.timedelta(seconds=n)
    elif p == 'millisecond':
        d = d + datetime.timedelta(milliseconds=n)
    return fmt_dt(d)


def f_datediff(part, a, b):
    if a is None or b is None:
        return None
    a = need_dt(a)
    b = need_dt(b)
    p = _part(part)
    if p == 'year':
        return b.year - a.year
    if p == 'quarter':
        return (b.year - a.year) * 4 + (b.month - 1) // 3 - (a.month - 1) // 3
    if p == 'month':
        return (b.year - a.year) * 12 + b.month - a.month
    if p in ('day', 'dayofyear', 'weekday'):
        return (b.date() - a.date()).days
    if p == 'week':
        # weeks start on Sunday (SQL Server's default DATEFIRST 7)
        sa = a.date() - datetime.timedelta(days=(a.weekday() + 1) % 7)
        sb = b.date() - datetime.timedelta(days=(b.weekday() + 1) % 7)
        return (sb - sa).days // 7
    unit = {'hour': 3600, 'minute': 60, 'second': 1}.get(p)
    if unit:
        ta = int((a - BASE_DATE).total_seconds() // unit)
        tb = int((b - BASE_DATE).total_seconds() // unit)
        return tb - ta
    return int((b - a).total_seconds() * 1000)


def f_datepart(part, v):
    if v is None:
        return None
    d = need_dt(v)
    p = _part(part)
    return {'year': d.year, 'quarter': (d.month - 1) // 3 + 1, 'month': d.month,
            'dayofyear': d.timetuple().tm_yday, 'day': d.day,
            'week': int(d.strftime('%U')) + 1, 'weekday': (d.weekday() + 1) % 7 + 1, 'hour': d.hour,
            'minute': d.minute, 'second': d.second, 'millisecond': d.microsecond // 1000}[p]


def fmt_style(d, style):
    style = int(style)
    mon = d.strftime('%b')
    hh12 = d.hour % 12 or 12
    ampm = 'AM' if d.hour < 12 else 'PM'
    ms = '%03d' % (d.microsecond // 1000)
    if style in (0, 100):
        return '%s %2d %04d %2d:%02d%s' % (mon, d.day, d.year, hh12, d.minute, ampm)
    table = {
        1: '%m/%d/%y', 101: '%m/%d/%Y', 2: '%y.%m.%d', 102: '%Y.%m.%d', 3: '%d/%m/%y', 103: '%d/%m/%Y',
        4: '%d.%m.%y', 104: '%d.%m.%Y', 5: '%d-%m-%y', 105: '%d-%m-%Y', 10: '%m-%d-%y', 110: '%m-%d-%Y',
        11: '%y/%m/%d', 111: '%Y/%m/%d', 12: '%y%m%d', 112: '%Y%m%d', 8: '%H:%M:%S', 108: '%H:%M:%S',
        20: '%Y-%m-%d %H:%M:%S', 120: '%Y-%m-%d %H:%M:%S', 23: '%Y-%m-%d',
    }
    if style in table:
        return d.strftime(table[style])
    if style in (21, 121, 25):
        return d.strftime('%Y-%m-%d %H:%M:%S.') + ms
    if style in (126, 127):
        return d.strftime('%Y-%m-%dT%H:%M:%S') + ('.' + ms if d.microsecond else '')
    if style == 114:
        return d.strftime('%H:%M:%S:') + ms
    return fmt_dt(d)


# ---------------------------------------------------------------------------------------------
# T-SQL types
# ---------------------------------------------------------------------------------------------

INT_TYPES = {'tinyint': 1, 'smallint': 2, 'int': 4, 'bigint': 8}
DEC_TYPES = ('decimal', 'numeric', 'money', 'smallmoney')
DATE_TYPES = ('datetime', 'smalldatetime', 'date', 'datetime2', 'datetimeoffset')
CHAR_TYPES = ('varchar', 'nvarchar', 'char', 'nchar', 'text', 'ntext', 'xml', 'sysname', 'time')
BIN_TYPES = ('varbinary', 'binary', 'image', 'timestamp', 'rowversion')
PRECEDENCE = ['datetimeoffset', 'datetime2', 'datetime', 'smalldatetime', 'date', 'time', 'float', 'real',
              'decimal', 'numeric', 'money', 'smallmoney', 'bigint', 'int', 'smallint', 'tinyint', 'bit',
              'ntext', 'text', 'image', 'uniqueidentifier', 'xml', 'nvarchar', 'nchar', 'sysname',
              'varchar', 'char', 'varbinary', 'binary', 'timestamp', 'rowversion']
SYNONYMS = {'integer': 'int', 'dec': 'decimal', 'double': 'float', 'character': 'char',
            'num': 'decimal', 'boolean': 'bit', 'blob': 'varbinary', 'clob': 'nvarchar'}

DECL_RE = re.compile(r'^\s*\[?(\w+)\]?(?:\s+\w+)?\s*(?:\(\s*(max|-?\d+)\s*(?:,\s*(\d+))?\s*\))?', re.I)


def parse_decl(s):
    """'nvarchar(50)' -> ('nvarchar', 50, None); unknown -> None."""
    if not s:
        return None
    m = DECL_RE.match(s)
    if not m:
        return None
    base = m.group(1).lower()
    base = SYNONYMS.get(base, base)
    p = m.group(2)
    sc = m.group(3)
    if base in ('decimal', 'numeric'):
        return ('decimal', int(p) if p else 18, int(sc) if sc else 0)
    if base == 'money':
        return ('decimal', 19, 4)
    if base == 'smallmoney':
        return ('decimal', 10, 4)
    if base in CHAR_TYPES or base in BIN_TYPES:
        if base == 'sysname':
            return ('nvarchar', 128, None)
        if p is None:
            n = {'text': -1, 'ntext': -1, 'xml': -1, 'image': -1, 'time': 16, 'timestamp': 8,
                 'rowversion': 8}.get(base, 30)
        else:
            n = -1 if p.lower() == 'max' else int(p)
        return (base, n, None)
    if base in INT_TYPES or base in DATE_TYPES or base in ('bit', 'float', 'real', 'uniqueidentifier'):
        return (base, None, None)
    return None


def is_char(t):
    return t is not None and t[0] in CHAR_TYPES


def is_num(t):
    return t is not None and (t[0] in INT_TYPES or t[0] in DEC_TYPES or t[0] in ('bit', 'float', 'real'))


def dec_of(t):
    """Precision and scale of a numeric type as a decimal operand."""
    if t[0] == 'decimal':
        return t[1], t[2]
    return {'tinyint': (3, 0), 'smallint': (5, 0), 'int': (10, 0), 'bigint': (19, 0), 'bit': (1, 0)}.get(t[0], (18, 0))


def fit38(p, s):
    if p > 38:
        intd = p - s
        if intd < 32:
            s = min(s, 38 - intd)
        elif s > 6:
            s = 6
        p = 38
    return ('decimal', p, max(0, s))


def prec_rank(t):
    try:
        return PRECEDENCE.index(t[0])
    except ValueError:
        return len(PRECEDENCE)


def combine(a, b):
    """The result type of CASE/COALESCE branches (higher precedence wins)."""
    if a is None:
        return b
    if b is None:
        return a
    if a[0] == 'decimal' and b[0] in INT_TYPES or b[0] == 'decimal' and a[0] in INT_TYPES or \
            a[0] == 'decimal' and b[0] == 'decimal':
        (p1, s1), (p2, s2) = dec_of(a), dec_of(b)
        s = max(s1, s2)
        return fit38(max(p1 - s1, p2 - s2) + s, s)
    if is_char(a) and is_char(b):
        n = -1 if a[1] == -1 or b[1] == -1 else max(a[1] or 0, b[1] or 0)
        return ('nvarchar' if 'n' in (a[0][0], b[0][0]) else a[0], n, None)
    return a if prec_rank(a) <= prec_rank(b) else b


def arith(op, a, b):
    if a is None:
        return b
    if b is None:
        return a
    if op == '+' and is_char(a) and is_char(b):
        n = -1 if a[1] == -1 or b[1] == -1 else (a[1] or 0) + (b[1] or 0)
        return ('nvarchar' if a[0].startswith('n') or b[0].startswith('n') else 'varchar',
                n if n <= 8000 else -1, None)
    if a[0] in DATE_TYPES:
        return a
    if b[0] in DATE_TYPES and op == '+':
        return b
    if is_char(a) and is_num(b):
        a = b
    if is_char(b) and is_num(a):
        b = a
    for f in ('float', 'real'):
        if a[0] == f or b[0] == f:
            return ('float', None, None)
    if a[0] == 'decimal' or b[0] == 'decimal':
        (p1, s1), (p2, s2) = dec_of(a), dec_of(b)
        if op in '+-&|^':
            s = max(s1, s2)
            return fit38(max(p1 - s1, p2 - s2) + s + 1, s)
        if op == '*':
            return fit38(p1 + p2 + 1, s1 + s2)
        if op == '/':
            s = max(6, s1 + p2 + 1)
            return fit38(p1 - s1 + s2 + s, s)
        s = max(s1, s2)
        return fit38(min(p1 - s1, p2 - s2) + s, s)
    if a[0] in INT_TYPES or b[0] in INT_TYPES:
        ra = INT_TYPES.get(a[0], 0)
        rb = INT_TYPES.get(b[0], 0)
        return (a[0] if ra >= rb else b[0], None, None) if max(ra, rb) >= 4 else ('int', None, None)
    if a[0] == 'bit' and b[0] == 'bit':
        return ('int', None, None)
    return combine(a, b)


# ---------------------------------------------------------------------------------------------
# Conversions (CAST/CONVERT and values of typed result columns)
# ---------------------------------------------------------------------------------------------

def num_text(v, target='int'):
    s = v.strip() if isinstance(v, str) else v
    if s == '':
        return 0
    try:
        if re.match(r'^[-+]?\d+$', s):
            return int(s)
        if target != 'int':
            return float(s)
    except ValueError:
        pass
    raise SqlError("Conversion failed when converting the %s value '%s' to data type %s."
                   % ('nvarchar', v, target), 245)


def to_decimal(v):
    if isinstance(v, decimal.Decimal):
        return v
    if isinstance(v, float):
        return decimal.Decimal(repr(v))
    if isinstance(v, bytes):
        return decimal.Decimal(int.from_bytes(v, 'big'))
    if isinstance(v, str):
        s = v.strip() or '0'
        try:
            return decimal.Decimal(s)
        except decimal.InvalidOperation:
            raise SqlError('Error converting data type nvarchar to numeric.', 8114)
    return decimal.Decimal(int(v))


def fmt_num(v):
    if isinstance(v, float):
        if v.is_integer() and abs(v) < 1e15:
            return str(int(v))
        return '%.15g' % v
    return str(v)


def cast_value(v, typ, style=None, try_=False):
    try:
        return _cast(v, typ if isinstance(typ, tuple) else parse_decl(typ), style)
    except (SqlError, ValueError, OverflowError, decimal.InvalidOperation):
        if try_:
            return None
        raise


def _cast(v, t, style):
    if v is None or t is None:
        return v
    base, n, sc = t
    if base in INT_TYPES:
        if isinstance(v, str):
            v = num_text(v, base)
            if isinstance(v, float):
                raise SqlError("Conversion failed when converting the nvarchar value '%s' to data type %s." % (v, base), 245)
        elif isinstance(v, bytes):
            v = int.from_bytes(v[-INT_TYPES[base]:], 'big', signed=True)
        v = int(v)
        lim = 1 << (8 * INT_TYPES[base] - 1)
        if base == 'tinyint' and not 0 <= v <= 255 or base != 'tinyint' and not -lim <= v < lim:
            raise SqlError('Arithmetic overflow error converting expression to data type %s.' % base, 8115)
        return v
    if base == 'bit':
        if isinstance(v, str):
            s = v.strip().lower()
            if s in ('true', 'false'):
                return 1 if s == 'true' else 0
            v = num_text(v, 'bit')
        return 1 if v else 0
    if base == 'decimal':
        d = to_decimal(v).quantize(decimal.Decimal(1).scaleb(-sc), rounding=decimal.ROUND_HALF_UP)
        if abs(d) >= decimal.Decimal(10) ** (n - sc):
            raise SqlError('Arithmetic overflow error converting %s to data type numeric.' %
                           ('nvarchar' if isinstance(v, str) else 'expression'), 8115)
        return int(d) if sc == 0 else float(d)
    if base in ('float', 'real'):
        if isinstance(v, str):
            return float(num_text(v, 'float'))
        return float(v)
    if base in DATE_TYPES:
        d = need_dt(v)
        if base == 'date':
            d = datetime.datetime(d.year, d.month, d.day)
        elif base == 'smalldatetime':
            d = (d + datetime.timedelta(seconds=30)).replace(second=0, microsecond=0)
        return fmt_dt(d)
    if base in CHAR_TYPES:
        if isinstance(v, bytes):
            s = v.decode('utf-16-le', 'replace') if base.startswith('n') else v.decode('latin-1')
        elif isinstance(v, str):
            s = v
            if style is not None and int(style) not in (0,) and parse_dt(v) is not None and DT_RE.match(v):
                s = fmt_style(parse_dt(v), style)
        else:
            s = fmt_num(v)
        if n is not None and n > 0 and base not in ('text', 'ntext', 'xml'):
            s = s[:n]
        return s
    if base in BIN_TYPES:
        if isinstance(v, bytes):
            b = v
        elif isinstance(v, bool) or isinstance(v, int):
            b = int(v).to_bytes(8 if abs(v) >= 1 << 31 else 4, 'big', signed=True)
        elif isinstance(v, float):
            b = struct.pack('>d', v)
        else:
            try:
                b = str(v).encode('latin-1')
            except UnicodeEncodeError:
                b = str(v).encode('utf-16-le')
        if n is not None and n > 0:
            b = b[:n]
        return b
    if base == 'uniqueidentifier':
        if isinstance(v, bytes):
            return str(uuid.UUID(bytes_le=v)).upper()
        try:
            return str(uuid.UUID(str(v).strip('{} '))).upper()
        except ValueError:
            raise SqlError('Conversion failed when converting from a character string to uniqueidentifier.', 8169)
    return v


def like_regex(pattern, escape=None):
    out = []
    i = 0
    while i < len(pattern):
        c = pattern[i]
        if escape and c == escape and i + 1 < len(pattern):
            out.append(re.escape(pattern[i + 1]))
            i += 2
            continue
        if c == '%':
            out.append('.*')
        elif c == '_':
            out.append('.')
        elif c == '[':
            j = pattern.find(']', i + 1)
            if j < 0:
                out.append(re.escape(c))
            else:
                body = pattern[i + 1:j]
                neg = body.startswith('^')
                if neg:
                    body = body[1:]
                body = body.replace('\\', '\\\\').replace('[', '\\[')
                out.append('[' + ('^' if neg else '') + body + ']')
                i = j
        else:
            out.append(re.escape(c))
        i += 1
    return re.compile(''.join(out) + r'\Z', re.I | re.S)


like_regex = functools.lru_cache(maxsize=2048)(like_regex)


@functools.lru_cache(maxsize=65536)
def ci_key(s):
    f = s.rstrip(' ').casefold()
    base = ''.join(c for c in unicodedata.normalize('NFD', f) if not unicodedata.combining(c))
    return (base, f)


def ci_collate(a, b):
    ka, kb = ci_key(a), ci_key(b)
    return (ka > kb) - (ka < kb)


def xml_value(x, path, typ, nsmap):
    """xmlcolumn.value('(/ns:A/ns:B)[1]', 'varchar(30)') for simple paths."""
    if x is None or path is None:
        return None
    if isinstance(x, bytes):
        x = x.decode('utf-8', 'replace')
    try:
        root = ET.fromstring(x.encode('utf-8') if x.lstrip().startswith('<?xml') else x)
    except ET.ParseError as e:
        raise SqlError('XML parsing: %s' % e, 9400)
    ns = {}
    for part in (nsmap or '').split('\x1f'):
        if '=' in part:
            k, val = part.split('=', 1)
            ns[k] = val
    p = path.strip()
    idx = 1
    m = re.match(r'^\((.*)\)\s*\[(\d+)\]$', p)
    if m:
        p, idx = m.group(1).strip(), int(m.group(2))

    def qn(step):
        if ':' in step:
            pre, local = step.split(':', 1)
            if pre not in ns:
                raise SqlError('XQuery: the namespace prefix \'%s\' has not been defined.' % pre, 2260)
            return '{%s}%s' % (ns[pre], local)
        return ns.get('', '') and '{%s}%s' % (ns[''], step) or step

    steps = [s for s in re.split(r'(//|/)', p) if s]
    nodes = None
    attr = None
    text = False
    desc = False
    first = True
    for st in steps:
        if st == '/':
            continue
        if st == '//':
            desc = True
            continue
        if st.startswith('@'):
            attr = qn(st[1:])
            continue
        if st == 'text()':
            text = True
            continue
        m2 = re.match(r'^(.*?)\[(\d+)\]$', st)
        pos = None
        if m2:
            st, pos = m2.group(1), int(m2.group(2))
        tag = qn(st) if st != '*' else '*'
        if first and not desc:
            cur = [root] if tag in ('*', root.tag) else []
        elif first:
            cur = [e for e in root.iter() if tag == '*' or e.tag == tag]
        else:
            cur = []
            for n_ in nodes:
                cur.extend(n_.iter(tag) if desc else [c for c in n_ if tag == '*' or c.tag == tag])
            if desc:
                cur = [c for c in cur if c not in nodes]
        if pos is not None:
            cur = cur[pos - 1:pos]
        nodes = cur
        first = False
        desc = False
    if nodes is None:
        nodes = [root]
    vals = []
    for n_ in nodes:
        if attr is not None:
            if attr in n_.attrib:
                vals.append(n_.attrib[attr])
        else:
            vals.append(''.join(n_.itertext()) if not text else (n_.text or ''))
    if len(vals) < idx:
        return None
    return cast_value(vals[idx - 1], typ)


# ---------------------------------------------------------------------------------------------
# Tokens
# ---------------------------------------------------------------------------------------------

TOKEN_RE = re.compile(r"""
 (?P<ws>\s+)
|(?P<lc>--[^\n]*)
|(?P<bc>/\*.*?\*/)
|(?P<str>[Nn]?'(?:[^']|'')*')
|(?P<br>\[(?:[^\]]|\]\])*\])
|(?P<dq>"(?:[^"]|"")*")
|(?P<hex>0[xX][0-9A-Fa-f]*)
|(?P<num>(?:\d+\.?\d*|\.\d+)(?:[eE][+-]?\d+)?)
|(?P<var>@@?[\w$#@]*)
|(?P<temp>\#\#?[\w$#@]+)
|(?P<word>[^\W\d][\w$#@]*)
|(?P<op><>|!=|>=|<=|!<|!>|\|\||[-+*/%=<>(),.;~&|^!:?{}])
""", re.X | re.S)


class Tok(object):
    __slots__ = ('k', 't', 'v')

    def __init__(self, k, t, v=None):
        self.k = k
        self.t = t
        self.v = t if v is None else v

    def __repr__(self):
        return '%s:%s' % (self.k, self.t)


def tokenize(sql):
    out = []
    pos = 0
    n = len(sql)
    while pos < n:
        m = TOKEN_RE.match(sql, pos)
        if not m:
            if sql[pos] == "'":
                raise SqlError("Unclosed quotation mark after the character string '%s'." % sql[pos + 1:pos + 40], 105)
            out.append(Tok('op', sql[pos]))
            pos += 1
            continue
        pos = m.end()
        kind = m.lastgroup
        text = m.group()
        if kind in ('ws', 'lc', 'bc'):
            continue
        if kind == 'str':
            nat = text[0] in 'Nn'
            body = text[2:-1] if nat else text[1:-1]
            out.append(Tok('str', text, body.replace("''", "'")))
        elif kind == 'br':
            out.append(Tok('qid', text, text[1:-1].replace(']]', ']')))
        elif kind == 'dq':
            out.append(Tok('qid', text, text[1:-1].replace('""', '"')))
        elif kind == 'var':
            out.append(Tok('gvar' if text.startswith('@@') else 'var', text))
        elif kind == 'word':
            out.append(Tok('id', text))
        else:
            out.append(Tok(kind, text))
    return out


def kw(t, *words):
    return t is not None and t.k == 'id' and t.t.upper() in words


def op(t, *ops):
    return t is not None and t.k == 'op' and t.t in ops


def is_name(t):
    return t is not None and t.k in ('id', 'qid', 'temp')


def nm(t):
    return t.v if t.k == 'qid' else t.t


def at(toks, i):
    return toks[i] if 0 <= i < len(toks) else None


def match_paren(toks, i):
    """Index of the ')' closing the '(' at i."""
    d = 0
    for j in range(i, len(toks)):
        if op(toks[j], '('):
            d += 1
        elif op(toks[j], ')'):
            d -= 1
            if d == 0:
                return j
    raise SqlError("Incorrect syntax near '('.", 102)


def split_commas(toks):
    parts, cur, d = [], [], 0
    for t in toks:
        if op(t, '('):
            d += 1
        elif op(t, ')'):
            d -= 1
        if d == 0 and op(t, ','):
            parts.append(cur)
            cur = []
        else:
            cur.append(t)
    parts.append(cur)
    return parts


def qid(name):
    return '"' + name.replace('"', '""') + '"'


def sqlstr(s):
    return "'" + s.replace("'", "''") + "'"


def render(toks):
    out = []
    for t in toks:
        k = t.k
        if k == 'qid':
            out.append(qid(t.v))
        elif k == 'temp':
            out.append(qid(t.t))
        elif k == 'str':
            out.append(sqlstr(t.v))
        elif k == 'hex':
            h = t.t[2:]
            out.append("X'" + ('0' + h if len(h) % 2 else h) + "'")
        elif k == 'var':
            out.append(t.t.lower())
        else:
            out.append(t.t)
    return ' '.join(out)


STARTERS = {'SELECT', 'INSERT', 'UPDATE', 'DELETE', 'CREATE', 'DROP', 'ALTER', 'TRUNCATE', 'IF', 'ELSE',
            'DECLARE', 'SET', 'BEGIN', 'END', 'COMMIT', 'ROLLBACK', 'SAVE', 'USE', 'EXEC', 'EXECUTE',
            'WITH', 'PRINT', 'RETURN', 'WHILE', 'RAISERROR', 'THROW', 'MERGE', 'GRANT', 'DENY', 'REVOKE',
            'GO', 'WAITFOR'}


def _depth0(cur):
    d = 0
    for t in cur:
        if op(t, '('):
            d += 1
        elif op(t, ')'):
            d -= 1
        elif d == 0:
            yield t


def _continues(cur, u, toks, i):
    first = cur[0].t.upper() if cur[0].k == 'id' else ''
    prev = cur[-1]
    top = list(_depth0(cur))
    if u == 'SELECT':
        if kw(prev, 'UNION', 'ALL', 'EXCEPT', 'INTERSECT'):
            return True
        if first == 'INSERT' and not any(kw(t, 'SELECT', 'VALUES') for t in top):
            return True
        if first == 'WITH' and not any(kw(t, 'SELECT', 'INSERT', 'UPDATE', 'DELETE') for t in top):
            return True
        if first in ('CREATE', 'ALTER') and kw(prev, 'AS'):
            return True
        return False
    if u in ('INSERT', 'UPDATE', 'DELETE', 'MERGE'):
        if kw(prev, 'ON', 'FOR', 'AFTER', 'OF'):
            return True
        if first == 'WITH' and not any(kw(t, 'SELECT', 'INSERT', 'UPDATE', 'DELETE') for t in top):
            return True
        return False
    if u == 'SET':
        if kw(prev, 'DELETE', 'UPDATE'):
            return True
        return first == 'UPDATE' and not any(kw(t, 'SET') for t in top)
    if u == 'WITH':
        n1, n2 = at(toks, i + 1), at(toks, i + 2)
        if kw(n1, 'XMLNAMESPACES'):
            return False
        if is_name(n1) and (kw(n2, 'AS') or op(n2, '(')) and not kw(n1, 'CHECK', 'NOCHECK'):
            return first in ('CREATE', 'ALTER')
        return True
    if u in ('EXEC', 'EXECUTE'):
        return first == 'INSERT' and not any(kw(t, 'SELECT', 'VALUES') for t in top)
    if u == 'DROP':
        return first == 'ALTER'
    if u == 'IF':
        return kw(prev, 'TABLE', 'VIEW', 'INDEX', 'PROCEDURE', 'PROC', 'FUNCTION', 'TRIGGER', 'DATABASE')
    return False


def split_statements(toks):
    stmts, cur = [], []
    depth = 0
    case = 0
    for i, t in enumerate(toks):
        if t.k == 'op':
            if t.t == '(':
                depth += 1
            elif t.t == ')':
                depth -= 1
            elif t.t == ';' and depth <= 0:
                if cur:
                    stmts.append(cur)
                cur = []
                case = 0
                continue
            cur.append(t)
            continue
        u = t.t.upper() if t.k == 'id' else None
        if u == 'CASE':
            case += 1
        elif u == 'END' and case > 0:
            case -= 1
            cur.append(t)
            continue
        elif u == 'ELSE' and case > 0:
            cur.append(t)
            continue
        if depth <= 0 and u in STARTERS and cur and not _continues(cur, u, toks, i):
            stmts.append(cur)
            cur = []
            case = 1 if u == 'CASE' else 0
        cur.append(t)
        if depth <= 0 and u in ('ELSE', 'END') and len(cur) == 1:
            stmts.append(cur)
            cur = []
        elif depth <= 0 and u == 'BEGIN' and len(cur) == 1 and not kw(at(toks, i + 1), 'TRAN', 'TRANSACTION', 'DISTRIBUTED', 'TRY', 'CATCH'):
            stmts.append(cur)
            cur = []
    if cur:
        stmts.append(cur)
    return stmts


# ---------------------------------------------------------------------------------------------
# T-SQL -> SQLite
# ---------------------------------------------------------------------------------------------

FUNC_MAP = {
    'ISNULL': 'ifnull', 'GETDATE': 'tsql_getdate', 'GETUTCDATE': 'tsql_getutcdate',
    'SYSDATETIME': 'tsql_getdate', 'SYSUTCDATETIME': 'tsql_getutcdate', 'CURRENT_TIMESTAMP': 'tsql_getdate',
    'LEFT': 'tsql_left', 'RIGHT': 'tsql_right', 'LEN': 'tsql_len', 'DATALENGTH': 'tsql_datalength',
    'CHARINDEX': 'tsql_charindex', 'PATINDEX': 'tsql_patindex', 'YEAR': 'tsql_year', 'MONTH': 'tsql_month',
    'DAY': 'tsql_day', 'NEWID': 'tsql_newid', 'SCOPE_IDENTITY': 'tsql_scope_identity',
    'IDENT_CURRENT': 'tsql_ident_current', 'OBJECT_ID': 'tsql_object_id', 'DB_NAME': 'tsql_db_name',
    'SUSER_SNAME': 'tsql_suser_sname', 'SUSER_NAME': 'tsql_suser_sname', 'USER_NAME': 'tsql_suser_sname',
    'HOST_NAME': 'tsql_host_name', 'APP_NAME': 'tsql_app_name', 'FN_VARBINTOHEXSTR': 'tsql_varbintohexstr',
    'CHAR': 'tsql_char', 'NCHAR': 'tsql_char', 'ASCII': 'unicode', 'UNICODE': 'unicode', 'SPACE': 'tsql_space',
    'REPLICATE': 'tsql_replicate', 'STUFF': 'tsql_stuff', 'REVERSE': 'tsql_reverse', 'STR': 'tsql_str',
    'ISNUMERIC': 'tsql_isnumeric', 'ISDATE': 'tsql_isdate', 'EOMONTH': 'tsql_eomonth',
    'DATEFROMPARTS': 'tsql_datefromparts', 'ROUND': 'tsql_round', 'FLOOR': 'tsql_floor',
    'CEILING': 'tsql_ceiling', 'POWER': 'tsql_power', 'SQRT': 'tsql_sqrt', 'SQUARE': 'tsql_square',
    'LOG': 'tsql_log', 'LOG10': 'tsql_log10', 'EXP': 'tsql_exp', 'PI': 'tsql_pi', 'CONCAT': 'tsql_concat',
    'FORMAT': 'tsql_format', 'COUNT_BIG': 'count', 'UPPER': 'tsql_upper', 'LOWER': 'tsql_lower',
    'REPLACE': 'tsql_replace', 'SUBSTRING': 'tsql_substring', 'LTRIM': 'ltrim', 'RTRIM': 'rtrim',
    'TRIM': 'trim', 'QUOTENAME': 'tsql_quotename', 'ABS': 'abs', 'SIGN': 'sign', 'IIF': 'iif',
    'NULLIF': 'nullif', 'COALESCE': 'coalesce', 'DB_ID': 'tsql_db_id', 'USER_ID': 'tsql_user_id',
}
GVARS = {'@@IDENTITY': 'tsql_scope_identity()', '@@ROWCOUNT': 'tsql_rowcount()', '@@TRANCOUNT': 'tsql_trancount()',
         '@@ERROR': '0', '@@SPID': 'tsql_spid()', '@@VERSION': "'Microsoft SQL Server (TDS stand-in on SQLite)'",
         '@@SERVERNAME': "'localhost'", '@@FETCH_STATUS': '-1', '@@LANGID': '0', '@@LANGUAGE': "'us_english'",
         '@@DATEFIRST': '7', '@@MAX_PRECISION': '38', '@@OPTIONS': '0'}
SYS_VIEWS = {'sysobjects': 'sysobjects', 'objects': 'sys_objects', 'tables': 'sys_tables',
             'columns': 'sys_columns', 'databases': 'sys_databases'}
HINTS = {'NOLOCK', 'READUNCOMMITTED', 'UPDLOCK', 'ROWLOCK', 'HOLDLOCK', 'READPAST', 'TABLOCK', 'TABLOCKX',
         'XLOCK', 'PAGLOCK', 'NOWAIT', 'INDEX', 'READCOMMITTED', 'REPEATABLEREAD', 'SERIALIZABLE', 'FORCESEEK'}
NONOPERAND = {'SELECT', 'WHERE', 'AND', 'OR', 'NOT', 'THEN', 'WHEN', 'ELSE', 'IS', 'IN', 'LIKE', 'ON', 'SET',
              'AS', 'BY', 'CASE', 'FROM', 'VALUES', 'BETWEEN', 'DISTINCT', 'RETURN', 'EXISTS', 'HAVING', 'ALL',
              'ANY', 'SOME', 'UNION', 'ESCAPE', 'WITH', 'INTO', 'JOIN', 'PRINT', 'IF', 'WHILE', 'LIMIT',
              'DEFAULT', 'CHECK', 'OFFSET', 'ORDER', 'GROUP', 'TOP', 'GLOB'}
CLAUSE_END = ('FROM', 'INTO', 'WHERE', 'GROUP', 'HAVING', 'ORDER', 'UNION', 'EXCEPT', 'INTERSECT', 'OPTION', 'FOR')


class Ctx(object):
    def __init__(self, nsmap=''):
        self.nsmap = nsmap


def raw(text, v=None):
    return Tok('raw', text, v or text)


def name_parts(toks, i):
    """The name chain a.b.c / a..c starting at i: (parts, next index); '..' gives a None part."""
    parts = [toks[i]]
    j = i + 1
    while op(at(toks, j), '.'):
        if op(at(toks, j + 1), '.'):
            parts.append(None)
            j += 1
            continue
        nx = at(toks, j + 1)
        if is_name(nx) or op(nx, '*'):
            parts.append(nx)
            j += 2
        else:
            break
    return parts, j


def obj_parts(parts):
    """Drops database and schema (dbo) qualifiers; sys.* and INFORMATION_SCHEMA.* give the stand-in views."""
    names = list(parts)
    if None in names:
        last = len(names) - 1 - names[::-1].index(None)
        names = names[last + 1:]
    if len(names) >= 3:
        names = names[-2:]
    if len(names) == 2:
        sch = nm(names[0]).lower() if names[0].k != 'op' else ''
        obj = nm(names[1]).lower() if names[1].k != 'op' else ''
        if sch == 'sys' and obj in SYS_VIEWS:
            return [Tok('id', SYS_VIEWS[obj])]
        if sch == 'information_schema':
            return [Tok('id', 'information_schema_' + obj)]
        if sch == 'dbo':
            names = names[1:]
    return names


def render_name(parts):
    out = []
    for p in obj_parts(parts):
        if p.k == 'op':
            out.append('*')
        else:
            out.append(render([p]))
    return '.'.join(out)


def type_text(toks):
    """[nvarchar](50) -> 'nvarchar(50)'."""
    s = ''
    for t in toks:
        s += nm(t) if t.k in ('id', 'qid') else t.t
    return s


def translate(toks, ctx):
    toks = select_alias_prepass(toks)
    return render(arith_pass(group_parens(pass1(toks, ctx))))


def select_alias_prepass(toks):
    if not any(op(t, '=') for t in toks):
        return toks
    out = list(toks)
    i = 0
    while i < len(out):
        if not kw(out[i], 'SELECT'):
            i += 1
            continue
        j = i + 1
        if kw(at(out, j), 'DISTINCT', 'ALL'):
            j += 1
        if kw(at(out, j), 'TOP'):
            j += 1
            j = match_paren(out, j) + 1 if op(at(out, j), '(') else j + 1
            if kw(at(out, j), 'PERCENT'):
                j += 1
            if kw(at(out, j), 'WITH') and kw(at(out, j + 1), 'TIES'):
                j += 2
        start = j
        d = 0
        items = []
        cs = j
        while j < len(out):
            t = out[j]
            if op(t, '('):
                d += 1
            elif op(t, ')'):
                if d == 0:
                    break
                d -= 1
            elif d == 0 and op(t, ','):
                items.append(out[cs:j])
                cs = j + 1
            elif d == 0 and kw(t, *CLAUSE_END):
                break
            j += 1
        items.append(out[cs:j])
        new = []
        for k, it in enumerate(items):
            if len(it) > 2 and it[0].k in ('id', 'qid', 'str') and op(it[1], '=') and not kw(it[0], 'CASE'):
                alias = it[0] if it[0].k != 'str' else Tok('qid', it[0].t, it[0].v)
                it = it[2:] + [Tok('id', 'AS'), alias]
            if k:
                new.append(Tok('op', ','))
            new.extend(it)
        out[start:j] = new
        i = start + len(new)
    return out


def pass1(toks, ctx):
    out = []
    limits = {}
    depth = 0
    i = 0
    n = len(toks)
    while i < n:
        t = toks[i]
        k = t.k
        if k == 'op':
            if t.t == '(':
                depth += 1
                out.append(t)
            elif t.t == ')':
                if depth in limits:
                    out.append(Tok('kw', 'LIMIT ' + limits.pop(depth)))
                depth -= 1
                out.append(t)
            elif t.t == '!<':
                out.append(Tok('op', '>='))
            elif t.t == '!>':
                out.append(Tok('op', '<='))
            else:
                out.append(t)
            i += 1
            continue
        if k == 'id':
            u = t.t.upper()
            if u == 'COLLATE':
                i += 2
                continue
            if u == 'TOP' and out and kw(out[-1], 'SELECT', 'DISTINCT', 'ALL', 'UPDATE', 'DELETE', 'INSERT'):
                j = i + 1
                if op(at(toks, j), '('):
                    e = match_paren(toks, j)
                    lim = translate(toks[j + 1:e], ctx)
                    j = e + 1
                else:
                    lim = render([toks[j]])
                    j += 1
                if kw(at(toks, j), 'PERCENT'):
                    j += 1
                if kw(at(toks, j), 'WITH') and kw(at(toks, j + 1), 'TIES'):
                    j += 2
                if kw(out[-1], 'SELECT', 'DISTINCT', 'ALL'):
                    limits[depth] = lim
                i = j
                continue
            if u == 'WITH' and op(at(toks, i + 1), '(') and kw(at(toks, i + 2), *HINTS):
                i = match_paren(toks, i + 1) + 1
                continue
            if u in ('CURRENT_TIMESTAMP', 'SYSTEM_USER', 'CURRENT_USER', 'SESSION_USER', 'USER') and \
                    not op(at(toks, i + 1), '(') and not op(at(toks, i - 1), '.'):
                out.append(raw('tsql_getdate()' if u == 'CURRENT_TIMESTAMP' else 'tsql_suser_sname()'))
                i += 1
                continue
            if u in ('NULL', 'NOT', 'AND', 'OR', 'SELECT', 'FROM', 'WHERE', 'IS', 'IN', 'AS', 'ON', 'CASE',
                     'WHEN', 'THEN', 'ELSE', 'END', 'BY', 'ORDER', 'GROUP', 'JOIN', 'LEFT', 'INNER', 'OUTER',
                     'SET', 'VALUES', 'INTO', 'INSERT', 'UPDATE', 'DELETE', 'EXISTS', 'LIKE', 'BETWEEN',
                     'DISTINCT', 'UNION', 'ALL', 'HAVING', 'DESC', 'ASC') and not op(at(toks, i + 1), '.') \
                    and not (u in ('LEFT',) and op(at(toks, i + 1), '(')):
                out.append(t)
                i += 1
                continue
        if k == 'gvar':
            g = GVARS.get(t.t.upper())
            if g is None:
                raise SqlError("Must declare the scalar variable \"%s\"." % t.t, 137)
            out.append(raw(g))
            i += 1
            continue
        if k == 'str':
            out.append(Tok('str', t.t, norm_date_literal(t.v)))
            i += 1
            continue
        if is_name(t):
            parts, j = name_parts(toks, i)
            last = parts[-1]
            if op(at(toks, j), '(') and last is not None and last.k in ('id', 'qid'):
                r = call(parts, toks, j, ctx)
                if r is not None:
                    out.append(r[0])
                    i = r[1]
                    continue
            if len(parts) == 1 and t.k == 'id' and op(at(toks, j), '(') and \
                    kw(at(toks, j + 1), *HINTS) and op(at(toks, j + 2), ')'):
                out.append(t)
                i = j + 3
                continue
            out.append(raw(render_name(parts), 'name'))
            i = j
            continue
        out.append(t)
        i += 1
    for d in sorted(limits, reverse=True):
        out.append(Tok('kw', 'LIMIT ' + limits[d]))
    return out


def call(parts, toks, j, ctx):
    """Function calls that need rewriting; None leaves the call as it is."""
    fname = nm(parts[-1]).upper()
    e = match_paren(toks, j)
    inner = toks[j + 1:e]
    qual = [p for p in parts[:-1] if p is not None]

    def args():
        if not inner:
            return []
        return [translate(a, ctx) for a in split_commas(inner)]

    if qual and fname in ('VALUE', 'EXIST', 'QUERY') and nm(qual[0]).lower() not in ('master', 'dbo', 'sys'):
        obj = render_name(parts[:-1])
        a = args()
        if fname == 'VALUE':
            return raw('tsql_xmlvalue(%s, %s, %s, %s)' % (obj, a[0], a[1], sqlstr(ctx.nsmap))), e + 1
        if fname == 'EXIST':
            return raw('tsql_xmlexist(%s, %s, %s)' % (obj, a[0], sqlstr(ctx.nsmap))), e + 1
        return raw('%s' % obj), e + 1
    if fname in ('CAST', 'TRY_CAST'):
        d = 0
        asi = None
        for k, t in enumerate(inner):
            if op(t, '('):
                d += 1
            elif op(t, ')'):
                d -= 1
            elif d == 0 and kw(t, 'AS'):
                asi = k
        if asi is None:
            raise SqlError("Incorrect syntax near 'CAST'.", 102)
        fn = 'tsql_cast' if fname == 'CAST' else 'tsql_trycast'
        return raw('%s(%s, %s)' % (fn, translate(inner[:asi], ctx), sqlstr(type_text(inner[asi + 1:])))), e + 1
    if fname in ('CONVERT', 'TRY_CONVERT'):
        ps = split_commas(inner)
        style = translate(ps[2], ctx) if len(ps) > 2 else 'NULL'
        fn = 'tsql_convert' if fname == 'CONVERT' else 'tsql_tryconvert'
        return raw('%s(%s, %s, %s)' % (fn, sqlstr(type_text(ps[0])), translate(ps[1], ctx), style)), e + 1
    if fname in ('DATEADD', 'DATEDIFF', 'DATEPART', 'DATENAME', 'DATEDIFF_BIG'):
        ps = split_commas(inner)
        part = nm(ps[0][0]) if ps[0][0].k != 'str' else ps[0][0].v
        rest = [translate(a, ctx) for a in ps[1:]]
        fn = {'DATEADD': 'tsql_dateadd', 'DATEDIFF': 'tsql_datediff', 'DATEDIFF_BIG': 'tsql_datediff',
              'DATEPART': 'tsql_datepart', 'DATENAME': 'tsql_datename'}[fname]
        return raw('%s(%s)' % (fn, ', '.join([sqlstr(part)] + rest))), e + 1
    if fname in FUNC_MAP:
        return raw('%s(%s)' % (FUNC_MAP[fname], ', '.join(args()))), e + 1
    return None


def group_parens(toks):
    out = []
    i = 0
    while i < len(toks):
        t = toks[i]
        if op(t, '('):
            e = match_paren(toks, i)
            inner = arith_pass(group_parens(toks[i + 1:e]))
            out.append(Tok('raw', '(' + render(inner) + ')', 'group'))
            i = e + 1
        else:
            out.append(t)
            i += 1
    return out


def _operand_end(t):
    if t.k in ('qid', 'temp', 'str', 'num', 'hex', 'var', 'gvar', 'raw'):
        return True
    return t.k == 'id' and t.t.upper() not in NONOPERAND


def _is_group(t):
    return t is not None and t.k == 'raw' and t.v == 'group'


def _callable(t):
    return t is not None and not _is_group(t) and (t.k in ('qid', 'raw') or t.k == 'id' and t.t.upper() not in NONOPERAND)


def _back_primary(L, j):
    if kw(L[j], 'END'):
        d = 0
        for k in range(j, -1, -1):
            if kw(L[k], 'END'):
                d += 1
            elif kw(L[k], 'CASE'):
                d -= 1
                if d == 0:
                    return k
        return j
    if _is_group(L[j]) and j > 0 and _callable(L[j - 1]):
        return j - 1
    return j


def _back_term(L, j):
    k = _back_primary(L, j)
    while k - 1 >= 0 and op(L[k - 1], '-', '+', '~') and (k - 2 < 0 or not _operand_end(L[k - 2])):
        k -= 1
    if k - 2 >= 0 and op(L[k - 1], '*', '/', '%'):
        return _back_term(L, k - 2)
    return k


def _fwd_primary(L, j):
    while j < len(L) - 1 and op(L[j], '-', '+', '~'):
        j += 1
    if kw(L[j], 'CASE'):
        d = 0
        for k in range(j, len(L)):
            if kw(L[k], 'CASE'):
                d += 1
            elif kw(L[k], 'END'):
                d -= 1
                if d == 0:
                    return k
    if _callable(L[j]) and _is_group(at(L, j + 1)):
        return j + 1
    return j


def _fwd_term(L, j):
    k = _fwd_primary(L, j)
    while k + 2 < len(L) and op(L[k + 1], '*', '/', '%'):
        k = _fwd_primary(L, k + 2)
    return k


def arith_pass(L):
    """Binary + and - become tsql_add/tsql_sub (string concatenation, date arithmetic)."""
    i = 1
    while i < len(L) - 1:
        t = L[i]
        if op(t, '+', '-') and _operand_end(L[i - 1]):
            a = _back_term(L, i - 1)
            b = _fwd_term(L, i + 1)
            fn = 'tsql_add' if t.t == '+' else 'tsql_sub'
            r = raw('%s(%s, %s)' % (fn, render(L[a:i]), render(L[i + 1:b + 1])))
            L = L[:a] + [r] + L[b + 1:]
            i = a + 1
            continue
        i += 1
    return L


# ---------------------------------------------------------------------------------------------
# Result column types (from declared types of source columns and from expressions)
# ---------------------------------------------------------------------------------------------

T_INT = ('int', None, None)
T_BIGINT = ('bigint', None, None)
T_BIT = ('bit', None, None)
T_DT = ('datetime', None, None)
T_FLOAT = ('float', None, None)
T_NV = ('nvarchar', 4000, None)
T_ID = ('decimal', 38, 0)
FUNC_TYPES = {
    'COUNT': T_INT, 'COUNT_BIG': T_BIGINT, 'GETDATE': T_DT, 'GETUTCDATE': T_DT, 'SYSDATETIME': T_DT,
    'SYSUTCDATETIME': T_DT, 'DATEADD': T_DT, 'EOMONTH': ('date', None, None),
    'DATEFROMPARTS': ('date', None, None), 'DATEDIFF': T_INT, 'DATEDIFF_BIG': T_BIGINT, 'DATEPART': T_INT,
    'YEAR': T_INT, 'MONTH': T_INT, 'DAY': T_INT, 'LEN': T_INT, 'DATALENGTH': T_INT, 'CHARINDEX': T_INT,
    'PATINDEX': T_INT, 'ASCII': T_INT, 'UNICODE': T_INT, 'OBJECT_ID': T_INT, 'DB_ID': T_INT,
    'USER_ID': T_INT, 'ISNUMERIC': T_INT, 'ISDATE': T_INT, 'SCOPE_IDENTITY': T_ID,
    'IDENT_CURRENT': T_ID, 'NEWID': ('uniqueidentifier', None, None), 'DATENAME': T_NV,
    'DB_NAME': ('nvarchar', 128, None), 'SUSER_SNAME': ('nvarchar', 128, None),
    'SUSER_NAME': ('nvarchar', 128, None), 'USER_NAME': ('nvarchar', 128, None),
    'HOST_NAME': ('nvarchar', 128, None), 'APP_NAME': ('nvarchar', 128, None),
    'FN_VARBINTOHEXSTR': T_NV, 'CHAR': ('char', 1, None), 'NCHAR': ('nchar', 1, None),
    'SPACE': ('varchar', 8000, None), 'STR': ('varchar', 10, None), 'FORMAT': T_NV, 'CONCAT': T_NV,
    'QUOTENAME': ('nvarchar', 258, None), 'SQRT': T_FLOAT, 'SQUARE': T_FLOAT, 'POWER': None, 'LOG': T_FLOAT,
    'LOG10': T_FLOAT, 'EXP': T_FLOAT, 'PI': T_FLOAT, 'RAND': T_FLOAT,
}
GVAR_TYPES = {'@@IDENTITY': T_ID, '@@ROWCOUNT': T_INT, '@@TRANCOUNT': T_INT, '@@ERROR': T_INT,
              '@@SPID': ('smallint', None, None), '@@VERSION': T_NV, '@@SERVERNAME': ('nvarchar', 128, None)}
SOURCE_STOP = ('WHERE', 'GROUP', 'HAVING', 'ORDER', 'UNION', 'EXCEPT', 'INTERSECT', 'OPTION', 'FOR')
ALIAS_STOP = SOURCE_STOP + ('INNER', 'LEFT', 'RIGHT', 'FULL', 'OUTER', 'CROSS', 'JOIN', 'ON', 'WITH', 'SET',
                            'APPLY', 'SELECT', 'INSERT', 'UPDATE', 'DELETE', 'IF', 'END', 'ELSE')


def select_list(toks, i):
    """Items of the SELECT at toks[i]: (items, index after the list)."""
    j = i + 1
    if kw(at(toks, j), 'DISTINCT', 'ALL'):
        j += 1
    if kw(at(toks, j), 'TOP'):
        j += 1
        j = match_paren(toks, j) + 1 if op(at(toks, j), '(') else j + 1
        if kw(at(toks, j), 'PERCENT'):
            j += 1
        if kw(at(toks, j), 'WITH') and kw(at(toks, j + 1), 'TIES'):
            j += 2
    d = 0
    items = []
    cs = j
    while j < len(toks):
        t = toks[j]
        if op(t, '('):
            d += 1
        elif op(t, ')'):
            if d == 0:
                break
            d -= 1
        elif d == 0 and op(t, ','):
            items.append(toks[cs:j])
            cs = j + 1
        elif d == 0 and kw(t, *CLAUSE_END):
            break
        j += 1
    items.append(toks[cs:j])
    return items, j


def split_alias(it):
    if len(it) >= 3 and kw(it[-2], 'AS'):
        a = it[-1]
        return it[:-2], (a.v if a.k in ('str', 'qid') else a.t)
    if len(it) >= 2 and it[-1].k in ('id', 'qid', 'str') and not kw(it[-1], 'END', 'NULL', *NONOPERAND) \
            and not op(it[-2], '.') and (it[-2].k != 'op' or op(it[-2], ')')) and not kw(it[-2], *NONOPERAND):
        a = it[-1]
        return it[:-1], (a.v if a.k in ('str', 'qid') else a.t)
    return it, None


class Typer(object):
    def __init__(self, sess, ptypes):
        self.sess = sess
        self.ptypes = ptypes

    def select(self, toks, outer=()):
        """[(name, type)] of the first SELECT in toks (type None when unknown)."""
        toks = select_alias_prepass(toks)
        i = 0
        while i < len(toks) and not kw(toks[i], 'SELECT'):
            if op(toks[i], '('):
                i = match_paren(toks, i)
            i += 1
        if i >= len(toks):
            return None
        items, j = select_list(toks, i)
        if kw(at(toks, j), 'INTO'):
            _, j = name_parts(toks, j + 1)
        sources = []
        if kw(at(toks, j), 'FROM'):
            sources = self.sources(toks, j + 1, outer)
        scope = list(sources) + list(outer)
        res = []
        for it in items:
            if not it:
                continue
            if len(it) == 1 and op(it[0], '*'):
                for s in sources:
                    res.extend(s[2])
                continue
            if len(it) >= 3 and op(it[-1], '*') and op(it[-2], '.'):
                q = nm(it[-3]).lower()
                for s in sources:
                    if q in (s[0], s[1]):
                        res.extend(s[2])
                        break
                else:
                    return None
                continue
            expr, alias = split_alias(it)
            if expr and expr[0].k == 'var' and op(at(expr, 1), '='):
                return None
            typ = self.expr(expr, scope)
            if alias is None:
                alias = ''
                if is_name(expr[0]):
                    parts, k = name_parts(expr, 0)
                    if k == len(expr) and parts[-1] is not None:
                        alias = nm(parts[-1])
            res.append((alias, typ))
        return res

    def sources(self, toks, j, outer):
        res = []
        n = len(toks)
        while j < n:
            t = toks[j]
            if kw(t, *SOURCE_STOP) or op(t, ')', ';'):
                break
            if op(t, ',') or kw(t, 'INNER', 'LEFT', 'RIGHT', 'FULL', 'OUTER', 'CROSS', 'JOIN', 'APPLY', 'NATURAL'):
                j += 1
                continue
            if kw(t, 'ON'):
                d = 0
                j += 1
                while j < n:
                    u = toks[j]
                    if op(u, '('):
                        d += 1
                    elif op(u, ')'):
                        if d == 0:
                            break
                        d -= 1
                    elif d == 0 and (op(u, ',') or kw(u, 'INNER', 'LEFT', 'RIGHT', 'FULL', 'CROSS', 'JOIN', *SOURCE_STOP)):
                        break
                    j += 1
                continue
            if op(t, '('):
                e = match_paren(toks, j)
                cols = self.select(toks[j + 1:e], outer) or []
                tname = ''
                j = e + 1
            elif is_name(t):
                parts, j = name_parts(toks, j)
                names = obj_parts(parts)
                tname = nm(names[-1]).lower()
                cols = self.sess.table_columns(tname)
            else:
                j += 1
                continue
            if kw(at(toks, j), 'AS'):
                j += 1
            a = at(toks, j)
            alias = tname
            if a is not None and (a.k == 'qid' or a.k == 'id' and not kw(a, *ALIAS_STOP)):
                alias = nm(a).lower()
                j += 1
            if kw(at(toks, j), 'WITH') and op(at(toks, j + 1), '('):
                j = match_paren(toks, j + 1) + 1
            res.append((alias, tname, cols))
        return res

    def expr(self, toks, scope):
        try:
            p = _ExprTyper(self, toks, scope)
            return p.expr()
        except Exception:
            if LOG:
                log('type inference failed for %s' % render(toks))
            return None

    def column(self, parts, scope):
        names = [nm(p) for p in parts if p is not None and p.k != 'op']
        col = names[-1].lower()
        qual = names[-2].lower() if len(names) >= 2 else None
        for alias, tname, cols in scope:
            if qual and qual not in (alias, tname):
                continue
            for cn, ct in cols:
                if cn.lower() == col:
                    return ct
        return None


class _ExprTyper(object):
    def __init__(self, ty, toks, scope):
        self.ty = ty
        self.toks = toks
        self.scope = scope
        self.i = 0

    def peek(self, o=0):
        return at(self.toks, self.i + o)

    def sub(self, toks):
        return _ExprTyper(self.ty, toks, self.scope).expr()

    def expr(self):
        t = self.and_()
        while kw(self.peek(), 'OR'):
            self.i += 1
            self.and_()
            t = T_BIT
        return t

    def and_(self):
        t = self.not_()
        while kw(self.peek(), 'AND'):
            self.i += 1
            self.not_()
            t = T_BIT
        return t

    def not_(self):
        if kw(self.peek(), 'NOT'):
            self.i += 1
            self.not_()
            return T_BIT
        return self.cmp()

    def cmp(self):
        t = self.add()
        while True:
            p = self.peek()
            if op(p, '=', '<>', '!=', '<', '>', '<=', '>=', '!<', '!>'):
                self.i += 1
                self.add()
                t = T_BIT
            elif kw(p, 'IS'):
                self.i += 1
                if kw(self.peek(), 'NOT'):
                    self.i += 1
                self.i += 1
                t = T_BIT
            elif kw(p, 'NOT') and kw(self.peek(1), 'IN', 'LIKE', 'BETWEEN'):
                self.i += 1
            elif kw(p, 'IN'):
                self.i += 1
                self.i = match_paren(self.toks, self.i) + 1
                t = T_BIT
            elif kw(p, 'LIKE'):
                self.i += 1
                self.add()
                if kw(self.peek(), 'ESCAPE'):
                    self.i += 1
                    self.add()
                t = T_BIT
            elif kw(p, 'BETWEEN'):
                self.i += 1
                self.add()
                self.i += 1
                self.add()
                t = T_BIT
            else:
                return t

    def add(self):
        t = self.mul()
        while op(self.peek(), '+', '-', '&', '|', '^'):
            o = self.peek().t
            self.i += 1
            t = arith(o, t, self.mul())
        return t

    def mul(self):
        t = self.unary()
        while op(self.peek(), '*', '/', '%'):
            o = self.peek().t
            self.i += 1
            t = arith(o, t, self.unary())
        return t

    def unary(self):
        if op(self.peek(), '-', '+', '~'):
            self.i += 1
            return self.unary()
        t = self.primary()
        while kw(self.peek(), 'COLLATE'):
            self.i += 2
        return t

    def primary(self):
        t = self.peek()
        self.i += 1
        if t.k == 'num':
            s = t.t
            if 'e' in s.lower():
                return T_FLOAT
            if '.' in s:
                a, b = s.split('.')
                digits = len(a.lstrip('0')) + len(b)
                return ('decimal', max(digits, len(b), 1), len(b))
            return T_INT if int(s) < 2 ** 31 else ('decimal', len(s), 0)
        if t.k == 'str':
            return ('nvarchar' if t.t[0] in 'Nn' else 'varchar', max(len(t.v), 1), None)
        if t.k == 'hex':
            return ('varbinary', max(1, (len(t.t) - 2) // 2), None)
        if t.k == 'var':
            return self.ty.ptypes.get(t.t.lower())
        if t.k == 'gvar':
            return GVAR_TYPES.get(t.t.upper())
        if op(t, '('):
            if kw(self.peek(), 'SELECT'):
                e = match_paren(self.toks, self.i - 1)
                cols = self.ty.select(self.toks[self.i:e], self.scope)
                self.i = e + 1
                return cols[0][1] if cols else None
            r = self.expr()
            self.i += 1
            return r
        if kw(t, 'NULL'):
            return None
        if kw(t, 'CASE'):
            res = None
            if not kw(self.peek(), 'WHEN'):
                self.expr()
            while kw(self.peek(), 'WHEN'):
                self.i += 1
                self.expr()
                self.i += 1
                res = combine(res, self.expr())
            if kw(self.peek(), 'ELSE'):
                self.i += 1
                res = combine(res, self.expr())
            self.i += 1
            return res
        if kw(t, 'EXISTS'):
            self.i = match_paren(self.toks, self.i) + 1
            return T_BIT
        if kw(t, 'CURRENT_TIMESTAMP'):
            return T_DT
        if kw(t, 'SYSTEM_USER', 'CURRENT_USER', 'SESSION_USER', 'USER'):
            return ('nvarchar', 128, None)
        if is_name(t):
            parts, j = name_parts(self.toks, self.i - 1)
            self.i = j
            if op(self.peek(), '('):
                return self.func(parts)
            return self.ty.column(parts, self.scope)
        raise ValueError('unexpected %r' % t)

    def func(self, parts):
        fname = nm(parts[-1]).upper()
        e = match_paren(self.toks, self.i)
        inner = self.toks[self.i + 1:e]
        self.i = e + 1
        args = split_commas(inner) if inner else []

        def a(k):
            return self.sub(args[k]) if k < len(args) and args[k] and not op(args[k][0], '*') else None

        if len(parts) > 1 and fname == 'VALUE':
            return parse_decl(args[1][0].v)
        if fname in ('CAST', 'TRY_CAST'):
            d = 0
            asi = None
            for k, t in enumerate(inner):
                if op(t, '('):
                    d += 1
                elif op(t, ')'):
                    d -= 1
                elif d == 0 and kw(t, 'AS'):
                    asi = k
            return parse_decl(type_text(inner[asi + 1:]))
        if fname in ('CONVERT', 'TRY_CONVERT'):
            return parse_decl(type_text(args[0]))
        if fname in FUNC_TYPES:
            return FUNC_TYPES[fname]
        if fname == 'SUM':
            t = a(0) if not kw(args[0][0], 'DISTINCT') else self.sub(args[0][1:])
            if t is None:
                return None
            if t[0] in ('tinyint', 'smallint', 'int', 'bit'):
                return T_INT
            if t[0] == 'decimal':
                return ('decimal', 38, t[2])
            return t
        if fname == 'AVG':
            t = a(0) if not kw(args[0][0], 'DISTINCT') else self.sub(args[0][1:])
            if t is not None and t[0] == 'decimal':
                return ('decimal', 38, max(t[2], 6))
            if t is not None and t[0] in ('tinyint', 'smallint', 'bit'):
                return T_INT
            return t
        if fname in ('MIN', 'MAX', 'ABS', 'FLOOR', 'CEILING', 'ROUND', 'SIGN', 'ISNULL', 'NULLIF'):
            t = a(0) if not (args and kw(args[0][0], 'DISTINCT')) else self.sub(args[0][1:])
            if fname == 'ISNULL' and t is None:
                t = a(1)
            return t
        if fname in ('COALESCE', 'IIF', 'CHOOSE'):
            res = None
            for k in range(1 if fname in ('IIF', 'CHOOSE') else 0, len(args)):
                res = combine(res, a(k))
            return res
        if fname in ('REPLACE', 'STUFF', 'UPPER', 'LOWER', 'LTRIM', 'RTRIM', 'TRIM', 'REVERSE', 'SUBSTRING',
                     'LEFT', 'RIGHT', 'REPLICATE'):
            t = a(0)
            if t is not None and t[0] in ('text', 'ntext', 'xml'):
                return ('nvarchar', -1, None)
            if t is not None and t[0] in ('varchar', 'nvarchar', 'char', 'nchar'):
                return ('nvarchar' if t[0].startswith('n') else 'varchar', t[1], None)
            return ('nvarchar', 4000, None)
        if fname == 'POWER':
            return a(0)
        return None


# ---------------------------------------------------------------------------------------------
# SQLite functions that stand in for T-SQL built-ins
# ---------------------------------------------------------------------------------------------

def _s(v):
    if v is None or isinstance(v, str):
        return v
    if isinstance(v, bytes):
        return v.decode('latin-1')
    return fmt_num(v)


def f_add(a, b):
    if a is None or b is None:
        return None
    sa, sb = isinstance(a, str), isinstance(b, str)
    if sa and sb:
        return a + b
    if isinstance(a, bytes) and isinstance(b, bytes):
        return a + b
    if sa or sb:
        s, n = (a, b) if sa else (b, a)
        if isinstance(n, bytes):
            return _s(a) + _s(b)
        d = parse_dt(s) if DT_RE.match(s) else None
        if d is not None:
            return fmt_dt(d + datetime.timedelta(days=n))
        return num_text(s, 'float' if isinstance(n, float) else 'int') + n
    return a + b


def f_sub(a, b):
    if a is None or b is None:
        return None
    if isinstance(a, str) and DT_RE.match(a):
        d = parse_dt(a)
        if isinstance(b, str) and DT_RE.match(b):
            return fmt_dt(BASE_DATE + (d - parse_dt(b)))
        return fmt_dt(d - datetime.timedelta(days=float(b)))
    if isinstance(a, str):
        a = num_text(a, 'float')
    if isinstance(b, str):
        b = num_text(b, 'float')
    return a - b


def f_round(v, n=0, trunc=0):
    if v is None or n is None:
        return None
    n = int(n)
    d = to_decimal(v)
    q = decimal.Decimal(1).scaleb(-n)
    r = d.quantize(q, rounding=decimal.ROUND_DOWN if trunc else decimal.ROUND_HALF_UP) if n >= 0 else \
        (d / (10 ** -n)).quantize(1, rounding=decimal.ROUND_DOWN if trunc else decimal.ROUND_HALF_UP) * (10 ** -n)
    if isinstance(v, int):
        return int(r)
    return float(r)


def f_charindex(find, s, start=1):
    if find is None or s is None:
        return None
    s, find = _s(s).lower(), _s(find).lower()
    return s.find(find, max(int(start or 1), 1) - 1) + 1


def f_patindex(pattern, s):
    if pattern is None or s is None:
        return None
    p = _s(pattern)
    rx = like_regex(p.strip('%') if p.startswith('%') else p)
    m = re.compile(rx.pattern[:-2], re.I | re.S).search(_s(s))
    return m.start() + 1 if m else 0


def f_substring(s, start, length):
    if s is None or start is None or length is None:
        return None
    if not isinstance(s, (str, bytes)):
        s = _s(s)
    start, length = int(start), int(length)
    if length < 0:
        raise SqlError('Invalid length parameter passed to the substring function.', 537)
    b = max(start, 1)
    e = start + length
    return s[b - 1:e - 1] if e > b else s[:0]


def f_replace(s, find, repl):
    if s is None or find is None or repl is None:
        return None
    s, find, repl = _s(s), _s(find), _s(repl)
    if find == '':
        return s
    return re.compile(re.escape(find), re.I).sub(lambda m: repl, s)


def f_len(s):
    if s is None:
        return None
    return len(_s(s).rstrip(' '))


def f_char(n):
    if n is None:
        return None
    n = int(n)
    if n < 0 or n > 255:
        return None
    return chr(n) if n < 128 else bytes([n]).decode('cp1250', 'replace')


def f_varbintohexstr(v):
    if v is None:
        return None
    if isinstance(v, bytes):
        b = v
    elif isinstance(v, int):
        b = v.to_bytes(4 if -2 ** 31 <= v < 2 ** 31 else 8, 'big', signed=True)
    else:
        b = _s(v).encode('latin-1', 'replace')
    return '0x' + b.hex()


def f_str(v, length=10, dec=0):
    if v is None:
        return None
    s = '%.*f' % (int(dec or 0), float(v))
    length = int(length or 10)
    return s.rjust(length) if len(s) <= length else '*' * length


def f_isnumeric(v):
    if v is None:
        return 0
    if not isinstance(v, str):
        return 1
    try:
        float(v.strip().replace(',', ''))
        return 1 if v.strip() else 0
    except ValueError:
        return 0


def f_eomonth(v, add=0):
    if v is None:
        return None
    d = add_months(need_dt(v), int(add or 0))
    import calendar
    return fmt_dt(datetime.datetime(d.year, d.month, calendar.monthrange(d.year, d.month)[1]))


def f_format(v, fmt, culture=None):
    if v is None:
        return None
    d = parse_dt(v) if isinstance(v, str) else None
    if d is not None and fmt:
        f = fmt
        for a, b in (('yyyy', '%Y'), ('yy', '%y'), ('MM', '%m'), ('dd', '%d'), ('HH', '%H'), ('mm', '%M'), ('ss', '%S')):
            f = f.replace(a, b)
        return d.strftime(f)
    if isinstance(v, (int, float)) and fmt and re.match(r'^[Nn]\d*$', fmt):
        return '{:,.{}f}'.format(v, int(fmt[1:] or 2))
    return _s(v)


def f_concat(*args):
    return ''.join(_s(a) for a in args if a is not None)


def _math(fn):
    def f(*a):
        if any(x is None for x in a):
            return None
        return fn(*[float(x) for x in a])
    return f


def f_floor(v):
    if v is None:
        return None
    return math.floor(v) if isinstance(v, (int, float)) else math.floor(float(v))


def f_ceiling(v):
    if v is None:
        return None
    return math.ceil(v) if isinstance(v, (int, float)) else math.ceil(float(v))


def f_like(pattern, value, escape=None):
    if pattern is None or value is None:
        return None
    return 1 if like_regex(_s(pattern), escape).match(_s(value)) else 0


def _dtpart(fn):
    def f(v):
        if v is None:
            return None
        return fn(need_dt(v))
    return f


def f_datename(part, v):
    if v is None:
        return None
    p = _part(part)
    d = need_dt(v)
    if p == 'month':
        return d.strftime('%B')
    if p == 'weekday':
        return d.strftime('%A')
    return str(f_datepart(part, v))


# ---------------------------------------------------------------------------------------------
# CREATE TABLE and other DDL
# ---------------------------------------------------------------------------------------------

COL_CONSTRAINTS = ('NOT', 'NULL', 'CONSTRAINT', 'PRIMARY', 'UNIQUE', 'CHECK', 'REFERENCES', 'IDENTITY',
                   'COLLATE', 'FOREIGN', 'DEFAULT', 'ROWGUIDCOL', 'SPARSE', 'FILESTREAM', 'CLUSTERED',
                   'NONCLUSTERED')


def index_cols(toks):
    cols = []
    for part in split_commas(toks):
        part = [t for t in part if not kw(t, 'ASC', 'DESC')]
        if part:
            cols.append(qid(nm(part[0])))
    return cols


def column_def(d, ctx, table_pk):
    """One column of CREATE TABLE/ALTER TABLE ADD: (sql, name, is_identity, seed)."""
    name = nm(d[0])
    i = 1
    typ = ''
    if i < len(d) and kw(d[i], 'AS'):
        return '%s GENERATED ALWAYS AS (%s) VIRTUAL' % (qid(name), translate(d[i + 1:], ctx)), name, False, 1
    if i < len(d) and (d[i].k in ('id', 'qid')) and not kw(d[i], *COL_CONSTRAINTS):
        typ = nm(d[i])
        i += 1
        if op(at(d, i), '('):
            e = match_paren(d, i)
            typ += re.sub(r'(?i)\(\s*max\s*\)', '(-1)', type_text(d[i:e + 1]))
            i = e + 1
    t = parse_decl(typ)
    ident = False
    seed = 1
    binary = False
    cons = []
    while i < len(d):
        t_ = d[i]
        if kw(t_, 'IDENTITY'):
            ident = True
            i += 1
            if op(at(d, i), '('):
                e = match_paren(d, i)
                ps = split_commas(d[i + 1:e])
                try:
                    seed = int(render(ps[0]).replace(' ', ''))
                except ValueError:
                    seed = 1
                i = e + 1
        elif kw(t_, 'NOT') and kw(at(d, i + 1), 'NULL'):
            cons.append('NOT NULL')
            i += 2
        elif kw(t_, 'NOT') and kw(at(d, i + 1), 'FOR'):
            i += 3
        elif kw(t_, 'NULL'):
            i += 1
        elif kw(t_, 'CONSTRAINT'):
            i += 2
        elif kw(t_, 'COLLATE'):
            c = nm(d[i + 1]).upper()
            binary = '_CS' in c or 'BIN' in c
            i += 2
        elif kw(t_, 'PRIMARY'):
            i += 2
            while kw(at(d, i), 'CLUSTERED', 'NONCLUSTERED', 'ASC', 'DESC'):
                i += 1
            table_pk.append([qid(name)])
        elif kw(t_, 'UNIQUE'):
            cons.append('UNIQUE')
            i += 1
            while kw(at(d, i), 'CLUSTERED', 'NONCLUSTERED'):
                i += 1
        elif kw(t_, 'DEFAULT'):
            j = i + 1
            dd = 0
            while j < len(d):
                if op(d[j], '('):
                    dd += 1
                elif op(d[j], ')'):
                    dd -= 1
                elif dd == 0 and kw(d[j], *COL_CONSTRAINTS) and not (kw(d[j], 'NULL') and j == i + 1):
                    break
                j += 1
            cons.append('DEFAULT (%s)' % translate(d[i + 1:j], ctx))
            i = j
        elif kw(t_, 'CHECK'):
            j = i + 1
            if kw(at(d, j), 'NOT') and kw(at(d, j + 1), 'FOR'):
                j += 3
            e = match_paren(d, j)
            cons.append('CHECK (%s)' % translate(d[j + 1:e], ctx))
            i = e + 1
        elif kw(t_, 'FOREIGN'):
            i += 2
        elif kw(t_, 'REFERENCES'):
            parts, j = name_parts(d, i + 1)
            r = 'REFERENCES ' + render_name(parts)
            if op(at(d, j), '('):
                e = match_paren(d, j)
                r += ' (%s)' % ', '.join(index_cols(d[j + 1:e]))
                j = e + 1
            while kw(at(d, j), 'ON') and kw(at(d, j + 1), 'DELETE', 'UPDATE'):
                if kw(at(d, j + 2), 'NO'):
                    r += ' ON %s NO ACTION' % d[j + 1].t.upper()
                    j += 4
                elif kw(at(d, j + 2), 'SET'):
                    r += ' ON %s SET %s' % (d[j + 1].t.upper(), d[j + 3].t.upper())
                    j += 4
                else:
                    r += ' ON %s %s' % (d[j + 1].t.upper(), d[j + 2].t.upper())
                    j += 3
            if kw(at(d, j), 'NOT') and kw(at(d, j + 1), 'FOR'):
                j += 3
            cons.append(r)
            i = j
        else:
            i += 1
    if ident:
        return '%s INTEGER PRIMARY KEY AUTOINCREMENT' % qid(name), name, True, seed
    sql = qid(name) + (' ' + typ if typ else '')
    if t is not None and t[0] in CHAR_TYPES and t[0] not in ('xml', 'time'):
        sql += ' COLLATE ' + ('BINARY' if binary else 'NOCASE')
    if cons:
        sql += ' ' + ' '.join(cons)
    return sql, name, False, seed


def table_constraint(d, ctx):
    """PRIMARY KEY/UNIQUE/FOREIGN KEY/CHECK of CREATE TABLE: (kind, sql or column list)."""
    if kw(d[0], 'CONSTRAINT'):
        d = d[2:]
    if kw(d[0], 'PRIMARY', 'UNIQUE'):
        kind = 'PK' if kw(d[0], 'PRIMARY') else 'UNIQUE'
        j = 2 if kind == 'PK' else 1
        while kw(at(d, j), 'CLUSTERED', 'NONCLUSTERED', 'KEY'):
            j += 1
        e = match_paren(d, j)
        return kind, index_cols(d[j + 1:e])
    if kw(d[0], 'FOREIGN'):
        e = match_paren(d, 2)
        cols = index_cols(d[3:e])
        j = e + 1
        parts, j = name_parts(d, j + 1)
        r = 'FOREIGN KEY (%s) REFERENCES %s' % (', '.join(cols), render_name(parts))
        if op(at(d, j), '('):
            e = match_paren(d, j)
            r += ' (%s)' % ', '.join(index_cols(d[j + 1:e]))
            j = e + 1
        while kw(at(d, j), 'ON') and kw(at(d, j + 1), 'DELETE', 'UPDATE'):
            if kw(at(d, j + 2), 'NO'):
                r += ' ON %s NO ACTION' % d[j + 1].t.upper()
                j += 4
            elif kw(at(d, j + 2), 'SET'):
                r += ' ON %s SET %s' % (d[j + 1].t.upper(), d[j + 3].t.upper())
                j += 4
            else:
                r += ' ON %s %s' % (d[j + 1].t.upper(), d[j + 2].t.upper())
                j += 3
        return 'FK', r
    if kw(d[0], 'CHECK'):
        j = 1
        if kw(at(d, j), 'NOT') and kw(at(d, j + 1), 'FOR'):
            j += 3
        e = match_paren(d, j)
        return 'CHECK', 'CHECK (%s)' % translate(d[j + 1:e], ctx)
    if kw(d[0], 'INDEX'):
        return 'INDEX', None
    return None, None


def create_table_sql(name, temp, defs, ctx):
    """SQLite statements for CREATE TABLE name (defs...)."""
    cols = []
    extra = []
    pk = []
    ident = None
    seed = 1
    for d in defs:
        if not d:
            continue
        if kw(d[0], 'CONSTRAINT', 'PRIMARY', 'UNIQUE', 'FOREIGN', 'CHECK', 'INDEX'):
            kind, r = table_constraint(d, ctx)
            if kind == 'PK':
                pk.append(r)
            elif kind == 'UNIQUE':
                extra.append('UNIQUE (%s)' % ', '.join(r))
            elif kind in ('FK', 'CHECK'):
                extra.append(r)
            continue
        sql, cname, is_ident, sd = column_def(d, ctx, pk)
        if is_ident:
            ident = cname
            seed = sd
        cols.append(sql)
    for p in pk:
        names = [x[1:-1].replace('""', '"').lower() for x in p]
        if ident and names == [ident.lower()]:
            continue
        extra.append('%s (%s)' % ('UNIQUE' if ident else 'PRIMARY KEY', ', '.join(p)))
    stmts = ['CREATE %sTABLE %s (%s)' % ('TEMP ' if temp else '', qid(name), ', '.join(cols + extra))]
    if ident and seed != 1:
        stmts.append("INSERT INTO %ssqlite_sequence (name, seq) VALUES (%s, %d)" %
                     ('temp.' if temp else '', sqlstr(name), seed - 1))
    return stmts


# ---------------------------------------------------------------------------------------------
# A connection's SQLite session: runs T-SQL batches
# ---------------------------------------------------------------------------------------------

TEMP_VIEWS = [
    """CREATE TEMP VIEW sysobjects AS
       SELECT tsql_objid(name) AS id, name COLLATE NOCASE AS name,
              CASE type WHEN 'table' THEN 'U' WHEN 'view' THEN 'V' WHEN 'index' THEN 'IX' ELSE 'TR' END AS xtype,
              CASE type WHEN 'table' THEN 'U' WHEN 'view' THEN 'V' WHEN 'index' THEN 'IX' ELSE 'TR' END AS type,
              1 AS uid, 0 AS parent_obj, '2020-01-01 00:00:00.000' AS crdate
       FROM main.sqlite_master WHERE name NOT LIKE 'sqlite%'""",
    """CREATE TEMP VIEW sys_objects AS
       SELECT tsql_objid(name) AS object_id, name COLLATE NOCASE AS name, 1 AS schema_id,
              CASE type WHEN 'table' THEN 'U' WHEN 'view' THEN 'V' ELSE 'TR' END AS type,
              CASE type WHEN 'table' THEN 'USER_TABLE' WHEN 'view' THEN 'VIEW' ELSE 'SQL_TRIGGER' END AS type_desc
       FROM main.sqlite_master WHERE type IN ('table', 'view', 'trigger') AND name NOT LIKE 'sqlite%'""",
    """CREATE TEMP VIEW sys_tables AS
       SELECT tsql_objid(name) AS object_id, name COLLATE NOCASE AS name, 1 AS schema_id, 'U' AS type
       FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%'""",
    """CREATE TEMP VIEW sys_columns AS
       SELECT tsql_objid(m.name) AS object_id, p.name COLLATE NOCASE AS name, p.cid + 1 AS column_id,
              1 - p."notnull" AS is_nullable
       FROM main.sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table' AND m.name NOT LIKE 'sqlite%'""",
    """CREATE TEMP VIEW information_schema_tables AS
       SELECT tsql_db_name() AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, name COLLATE NOCASE AS TABLE_NAME,
              CASE type WHEN 'table' THEN 'BASE TABLE' ELSE 'VIEW' END AS TABLE_TYPE
       FROM main.sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite%'""",
    """CREATE TEMP VIEW information_schema_columns AS
       SELECT tsql_db_name() AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, m.name COLLATE NOCASE AS TABLE_NAME,
              p.name COLLATE NOCASE AS COLUMN_NAME, p.cid + 1 AS ORDINAL_POSITION, p.dflt_value AS COLUMN_DEFAULT,
              CASE p."notnull" WHEN 1 THEN 'NO' ELSE 'YES' END AS IS_NULLABLE, p.type AS DATA_TYPE
       FROM main.sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type IN ('table', 'view') AND m.name NOT LIKE 'sqlite%'""",
]
TEMP_VIEW_NAMES = ('sysobjects', 'sys_objects', 'sys_tables', 'sys_columns', 'information_schema_tables',
                   'information_schema_columns', 'sys_databases')
CMD_SELECT, CMD_INSERT, CMD_DELETE, CMD_UPDATE = 0xC1, 0xC3, 0xC4, 0xC5
IGNORED_SET = ('ANSI_NULLS', 'ANSI_PADDING', 'ANSI_WARNINGS', 'ANSI_NULL_DFLT_ON', 'ARITHABORT',
               'QUOTED_IDENTIFIER', 'CONCAT_NULL_YIELDS_NULL', 'NUMERIC_ROUNDABORT', 'IDENTITY_INSERT',
               'DATEFORMAT', 'DATEFIRST', 'TRANSACTION', 'XACT_ABORT', 'LOCK_TIMEOUT', 'TEXTSIZE', 'LANGUAGE',
               'DEADLOCK_PRIORITY', 'FMTONLY', 'NO_BROWSETABLE', 'STATISTICS', 'IMPLICIT_TRANSACTIONS',
               'CURSOR_CLOSE_ON_COMMIT', 'ANSI_DEFAULTS', 'CONTEXT_INFO', 'ROWCOUNT', 'SHOWPLAN_ALL', 'NOEXEC',
               'PARSEONLY', 'FORCEPLAN', 'QUERY_GOVERNOR_COST_LIMIT', 'ARITHIGNORE')


class BatchAbort(Exception):
    pass


_tran_counter = [0]
_tran_lock = threading.Lock()


def db_file(data, name):
    if not name or not os.path.isdir(data):
        return None
    want = name.lower() + '.db'
    for f in os.listdir(data):
        if f.lower() == want:
            return os.path.join(data, f)
    return None


class Session(object):
    def __init__(self, data, spid, login, host='', app=''):
        self.data = data
        self.spid = spid
        self.login = login
        self.host = host
        self.app = app
        self.conn = None
        self.db_name = None
        self.login_db = None
        self.trancount = 0
        self.tran_desc = 0
        self.scope_identity = None
        self.rowcount = 0
        self.nocount = False
        self.udf_error = None
        self.params = {}
        self.ptypes = {}
        self.ident_cache = {}
        self.cols_cache = {}

    # -- database ---------------------------------------------------------------------------
    def open(self, name, loading=False):
        if name.lower() in ('master', 'tempdb', 'model', 'msdb') and not db_file(self.data, name):
            path = ':memory:'
        else:
            path = db_file(self.data, name)
            if path is None and loading:
                path = os.path.join(self.data, name + '.db')
            if path is None:
                raise SqlError('Cannot open database "%s" requested by the login. The login failed.' % name, 4060, 11)
        conn = sqlite3.connect(path, timeout=60, isolation_level=None, check_same_thread=False)
        if path != ':memory:':
            conn.execute('PRAGMA journal_mode=WAL')
        conn.execute('PRAGMA foreign_keys=ON')
        self._functions(conn)
        for v in TEMP_VIEWS:
            conn.execute(v)
        conn.execute('CREATE TEMP TABLE sys_databases (database_id int, name nvarchar(128), is_broker_enabled bit, '
                     'compatibility_level tinyint, collation_name nvarchar(128))')
        conn.execute("INSERT INTO temp.sys_databases VALUES (5, ?, 1, 150, 'Hungarian_CI_AS')", (name,))
        old = self.conn
        self.conn = conn
        self.db_name = os.path.splitext(os.path.basename(path))[0] if path != ':memory:' else name
        self.ident_cache = {}
        self.cols_cache = {}
        return old

    def use(self, name, resp):
        if self.trancount:
            raise SqlError('USE is not allowed inside a transaction by this stand-in.', 574)
        if db_file(self.data, name) is None and name.lower() not in ('master', 'tempdb'):
            raise SqlError("Database '%s' does not exist. Make sure that the name is entered correctly." % name, 911)
        temps = [(n, q) for n, q in self.conn.execute("SELECT name, sql FROM sqlite_temp_master WHERE type = 'table' "
                                                      "AND name NOT LIKE 'sqlite%'").fetchall() if n not in TEMP_VIEW_NAMES]
        saved = [(n, s, self.conn.execute('SELECT * FROM temp.%s' % qid(n)).fetchall()) for n, s in temps]
        olddb = self.db_name
        old = self.open(name)
        for n, s, rows in saved:
            self.conn.execute(s.replace('CREATE TABLE', 'CREATE TEMP TABLE', 1) if 'TEMP' not in s[:20].upper() else s)
            if rows:
                self.conn.executemany('INSERT INTO temp.%s VALUES (%s)' % (qid(n), ','.join('?' * len(rows[0]))), rows)
        old.close()
        resp.envchange_str(1, self.db_name, olddb)
        resp.info(5701, "Changed database context to '%s'." % self.db_name)

    def close(self):
        if self.conn is not None:
            try:
                self.conn.close()
            except sqlite3.Error:
                pass
            self.conn = None

    def reset(self):
        """sp_reset_connection: roll back, drop temp tables, back to the login database."""
        if self.trancount:
            try:
                self.conn.execute('ROLLBACK')
            except sqlite3.Error:
                pass
            self.trancount = 0
            self.tran_desc = 0
        for (n,) in self.conn.execute("SELECT name FROM sqlite_temp_master WHERE type = 'table' "
                                      "AND name NOT LIKE 'sqlite%'").fetchall():
            if n not in TEMP_VIEW_NAMES:
                self.conn.execute('DROP TABLE temp.%s' % qid(n))
        self.nocount = False
        if self.db_name != self.login_db:
            old = self.open(self.login_db)
            old.close()

    def table_columns(self, name):
        key = name.lower()
        if key in self.cols_cache:
            return self.cols_cache[key]
        rows = self.conn.execute('PRAGMA table_info(%s)' % qid(name)).fetchall()
        cols = []
        for r in rows:
            decl = r[2] or ''
            t = T_INT if decl.upper() == 'INTEGER' else parse_decl(decl)
            cols.append((r[1], t))
        self.cols_cache[key] = cols
        return cols

    def has_identity(self, table):
        key = table.lower()
        if key not in self.ident_cache:
            r = self.conn.execute("SELECT sql FROM sqlite_temp_master WHERE name = ? COLLATE NOCASE AND type = 'table' "
                                  "UNION ALL SELECT sql FROM main.sqlite_master WHERE name = ? COLLATE NOCASE AND type = 'table'",
                                  (table, table)).fetchone()
            self.ident_cache[key] = bool(r and r[0] and 'AUTOINCREMENT' in r[0].upper())
        return self.ident_cache[key]

    def object_id(self, name, typ=None):
        if name is None:
            return None
        n = str(name).strip()
        n = re.sub(r'[\[\]"]', '', n)
        temp = False
        if n.lower().startswith('tempdb.'):
            temp = True
            n = n.split('.')[-1]
        n = n.split('.')[-1]
        if n.startswith('#'):
            temp = True
        src = 'sqlite_temp_master' if temp else 'main.sqlite_master'
        r = self.conn.execute('SELECT name FROM %s WHERE name = ? COLLATE NOCASE AND name NOT LIKE \'sqlite%%\'' % src,
                              (n,)).fetchone()
        if not r:
            return None
        h = zlib.crc32(r[0].lower().encode('utf-8')) & 0x3fffffff | 1
        return -h if temp else h

    def _functions(self, c):
        sess = self

        def wrap(fn):
            def w(*a):
                try:
                    return fn(*a)
                except SqlError as e:
                    sess.udf_error = e
                    raise
                except Exception as e:
                    sess.udf_error = SqlError(str(e), 50000)
                    raise
            return w

        f = lambda name, n, fn, det=False: c.create_function(name, n, wrap(fn), deterministic=det)
        f('tsql_getdate', 0, lambda: fmt_dt(datetime.datetime.now()))
        f('tsql_getutcdate', 0, lambda: fmt_dt(datetime.datetime.utcnow()))
        f('tsql_add', 2, f_add, True)
        f('tsql_sub', 2, f_sub, True)
        f('tsql_dateadd', 3, f_dateadd, True)
        f('tsql_datediff', 3, f_datediff, True)
        f('tsql_datepart', 2, f_datepart, True)
        f('tsql_datename', 2, f_datename, True)
        f('tsql_year', 1, _dtpart(lambda d: d.year), True)
        f('tsql_month', 1, _dtpart(lambda d: d.month), True)
        f('tsql_day', 1, _dtpart(lambda d: d.day), True)
        f('tsql_cast', 2, lambda v, t: cast_value(v, t), True)
        f('tsql_trycast', 2, lambda v, t: cast_value(v, t, try_=True), True)
        f('tsql_convert', 3, lambda t, v, s: cast_value(v, t, s), True)
        f('tsql_tryconvert', 3, lambda t, v, s: cast_value(v, t, s, try_=True), True)
        f('tsql_left', 2, lambda s, n: None if s is None or n is None else _s(s)[:max(int(n), 0)], True)
        f('tsql_right', 2, lambda s, n: None if s is None or n is None else (_s(s)[-int(n):] if int(n) > 0 else ''), True)
        f('tsql_len', 1, f_len, True)
        f('tsql_datalength', 1, lambda v: None if v is None else len(v) if isinstance(v, (str, bytes)) else 8, True)
        f('tsql_charindex', 2, f_charindex, True)
        f('tsql_charindex', 3, f_charindex, True)
        f('tsql_patindex', 2, f_patindex, True)
        f('tsql_substring', 3, f_substring, True)
        f('tsql_replace', 3, f_replace, True)
        f('tsql_upper', 1, lambda s: None if s is None else _s(s).upper(), True)
        f('tsql_lower', 1, lambda s: None if s is None else _s(s).lower(), True)
        f('tsql_char', 1, f_char, True)
        f('tsql_space', 1, lambda n: None if n is None else ' ' * int(n), True)
        f('tsql_replicate', 2, lambda s, n: None if s is None or n is None else _s(s) * max(int(n), 0), True)
        f('tsql_stuff', 4, lambda s, st, ln, r: None if s is None or st is None or ln is None else
          _s(s)[:int(st) - 1] + (_s(r) or '') + _s(s)[int(st) - 1 + int(ln):], True)
        f('tsql_reverse', 1, lambda s: None if s is None else _s(s)[::-1], True)
        f('tsql_str', 1, f_str, True)
        f('tsql_str', 2, f_str, True)
        f('tsql_str', 3, f_str, True)
        f('tsql_isnumeric', 1, f_isnumeric, True)
        f('tsql_isdate', 1, lambda v: 1 if isinstance(v, str) and parse_dt(v) is not None else 0, True)
        f('tsql_eomonth', 1, f_eomonth, True)
        f('tsql_eomonth', 2, f_eomonth, True)
        f('tsql_datefromparts', 3, lambda y, m, d: None if None in (y, m, d) else
          fmt_dt(datetime.datetime(int(y), int(m), int(d))), True)
        f('tsql_round', 2, f_round, True)
        f('tsql_round', 3, f_round, True)
        f('tsql_floor', 1, f_floor, True)
        f('tsql_ceiling', 1, f_ceiling, True)
        f('tsql_power', 2, lambda a, b: None if a is None or b is None else
          (a ** int(b) if isinstance(a, int) and isinstance(b, int) and b >= 0 else float(a) ** float(b)), True)
        f('tsql_sqrt', 1, _math(math.sqrt), True)
        f('tsql_square', 1, _math(lambda x: x * x), True)
        f('tsql_log', 1, _math(math.log), True)
        f('tsql_log', 2, _math(math.log), True)
        f('tsql_log10', 1, _math(math.log10), True)
        f('tsql_exp', 1, _math(math.exp), True)
        f('tsql_pi', 0, lambda: math.pi, True)
        f('tsql_concat', -1, f_concat, True)
        f('tsql_format', 2, f_format, True)
        f('tsql_format', 3, f_format, True)
        f('tsql_quotename', 1, lambda s: None if s is None else '[' + _s(s).replace(']', ']]') + ']', True)
        f('tsql_quotename', 2, lambda s, q: None if s is None else (q or '[') + _s(s) + {'[': ']', '(': ')', '<': '>'}.get(q or '[', q), True)
        f('tsql_newid', 0, lambda: str(uuid.uuid4()).upper())
        f('tsql_varbintohexstr', 1, f_varbintohexstr, True)
        f('tsql_xmlvalue', 4, xml_value, True)
        f('tsql_xmlexist', 3, lambda x, p, ns: None if x is None else int(xml_value(x, p if p.rstrip().endswith(']') else '(%s)[1]' % p, 'nvarchar(max)', ns) is not None))
        f('tsql_scope_identity', 0, lambda: sess.scope_identity)
        f('tsql_rowcount', 0, lambda: sess.rowcount)
        f('tsql_trancount', 0, lambda: sess.trancount)
        f('tsql_spid', 0, lambda: sess.spid)
        f('tsql_object_id', 1, sess.object_id)
        f('tsql_object_id', 2, sess.object_id)
        f('tsql_objid', 1, lambda n: zlib.crc32(n.lower().encode('utf-8')) & 0x3fffffff | 1, True)
        f('tsql_ident_current', 1, sess.ident_current)
        f('tsql_db_name', 0, lambda: sess.db_name)
        f('tsql_db_name', 1, lambda i: sess.db_name)
        f('tsql_db_id', 0, lambda: 5)
        f('tsql_db_id', 1, lambda n: 5 if n is None or str(n).lower() == (sess.db_name or '').lower() else
          (5 + zlib.crc32(str(n).lower().encode()) % 1000 if db_file(sess.data, str(n)) else None))
        f('tsql_user_id', 0, lambda: 1)
        f('tsql_suser_sname', 0, lambda: sess.login)
        f('tsql_suser_sname', 1, lambda x: sess.login)
        f('tsql_host_name', 0, lambda: sess.host)
        f('tsql_app_name', 0, lambda: sess.app)
        f('like', 2, f_like, True)
        f('like', 3, f_like, True)
        c.create_collation('NOCASE', ci_collate)

    def ident_current(self, table):
        if table is None:
            return None
        n = re.sub(r'[\[\]"]', '', str(table)).split('.')[-1]
        src = 'temp.sqlite_sequence' if n.startswith('#') else 'main.sqlite_sequence'
        try:
            r = self.conn.execute('SELECT seq FROM %s WHERE name = ? COLLATE NOCASE' % src, (n,)).fetchone()
        except sqlite3.Error:
            return None
        return r[0] if r else None

    # -- transactions -----------------------------------------------------------------------
    def begin(self, resp):
        if self.trancount == 0:
            self.conn.execute('BEGIN IMMEDIATE')
            with _tran_lock:
                _tran_counter[0] += 1
                self.tran_desc = _tran_counter[0]
            resp.envchange_tran(8, self.tran_desc, None)
        self.trancount += 1

    def commit(self, resp):
        if self.trancount == 0:
            raise SqlError('The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.', 3902)
        self.trancount -= 1
        if self.trancount == 0:
            self.conn.execute('COMMIT')
            resp.envchange_tran(9, None, self.tran_desc)
            self.tran_desc = 0

    def rollback(self, resp):
        if self.trancount == 0:
            raise SqlError('The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.', 3903)
        if self.conn.in_transaction:
            self.conn.execute('ROLLBACK')
        self.trancount = 0
        resp.envchange_tran(10, None, self.tran_desc)
        self.tran_desc = 0

    # -- batches ----------------------------------------------------------------------------
    def run_batch(self, sql, resp, params=None, ptypes=None):
        self.params = dict(params or {})
        self.ptypes = dict(ptypes or {})
        if LOG:
            log('[%d] %s: %s' % (self.spid, self.db_name, sql.strip()))
        try:
            stmts = split_statements(tokenize(sql))
            self.run_range(stmts, 0, len(stmts), resp)
        except (BatchAbort, BatchReturn):
            pass
        except SqlError as e:
            self.fail(e, resp)

    def fail(self, e, resp):
        if LOG:
            log('[%d]   error %d: %s' % (self.spid, e.number, e.msg))
        resp.error(e.number, e.msg, e.cls, e.state)
        resp.done(0, None, error=True)
        if self.trancount and not self.conn.in_transaction:
            self.trancount = 0
            resp.envchange_tran(10, None, self.tran_desc)
            self.tran_desc = 0

    def run_range(self, stmts, i, end, resp):
        while i < end:
            i = self.run_one(stmts, i, end, resp)

    def stmt_end(self, stmts, i, end):
        if i >= end:
            raise SqlError("Incorrect syntax near the end of the batch.", 102)
        st = stmts[i]
        if len(st) == 1 and kw(st[0], 'BEGIN'):
            d = 0
            for k in range(i, end):
                s = stmts[k]
                if len(s) == 1 and kw(s[0], 'BEGIN'):
                    d += 1
                elif len(s) == 1 and kw(s[0], 'END'):
                    d -= 1
                    if d == 0:
                        return k + 1
            raise SqlError("Incorrect syntax near 'BEGIN'. (no END)", 102)
        if kw(st[0], 'IF'):
            k = self.stmt_end(stmts, i + 1, end)
            if k < end and len(stmts[k]) == 1 and kw(stmts[k][0], 'ELSE'):
                k = self.stmt_end(stmts, k + 1, end)
            return k
        return i + 1

    def run_one(self, stmts, i, end, resp):
        st = stmts[i]
        try:
            if kw(st[0], 'IF'):
                b_end = self.stmt_end(stmts, i + 1, end)
                cond = self.eval_cond(st[1:])
                after = b_end
                if b_end < end and len(stmts[b_end]) == 1 and kw(stmts[b_end][0], 'ELSE'):
                    after = self.stmt_end(stmts, b_end + 1, end)
                    if cond:
                        self.run_range(stmts, i + 1, b_end, resp)
                    else:
                        self.run_range(stmts, b_end + 1, after, resp)
                elif cond:
                    self.run_range(stmts, i + 1, b_end, resp)
                return after
            if len(st) == 1 and kw(st[0], 'BEGIN'):
                e = self.stmt_end(stmts, i, end)
                self.run_range(stmts, i + 1, e - 1, resp)
                return e
            if len(st) == 1 and kw(st[0], 'END', 'ELSE', 'GO'):
                return i + 1
            self.exec_stmt(st, resp)
        except SqlError as e:
            self.fail(e, resp)
            raise BatchAbort()
        except sqlite3.Error as e:
            self.fail(self.sql_error(e), resp)
            raise BatchAbort()
        return i + 1

    def execute(self, sql, params=None):
        if LOG:
            log('[%d]   sqlite: %s' % (self.spid, sql))
        self.udf_error = None
        try:
            return self.conn.execute(sql, self.params if params is None else params)
        except sqlite3.Error as e:
            raise self.sql_error(e)

    def sql_error(self, e):
        if self.udf_error is not None:
            err = self.udf_error
            self.udf_error = None
            return err
        msg = str(e)
        m = re.match(r'no such table: (?:\w+\.)?(.+)', msg)
        if m:
            return SqlError("Invalid object name '%s'." % m.group(1), 208)
        m = re.match(r'no such column: (.+)', msg)
        if m:
            return SqlError("Invalid column name '%s'." % m.group(1).split('.')[-1], 207)
        m = re.match(r'(?:UNIQUE|PRIMARY KEY) constraint failed: (\w+)\.', msg)
        if m:
            return SqlError("Violation of PRIMARY KEY or UNIQUE KEY constraint. Cannot insert duplicate key in "
                            "object 'dbo.%s'. (%s)" % (m.group(1), msg), 2627, 14)
        m = re.match(r'NOT NULL constraint failed: (\w+)\.(\w+)', msg)
        if m:
            return SqlError("Cannot insert the value NULL into column '%s', table '%s.dbo.%s'; column does not "
                            "allow nulls. INSERT fails." % (m.group(2), self.db_name, m.group(1)), 515)
        if 'FOREIGN KEY constraint failed' in msg:
            return SqlError('The statement conflicted with a FOREIGN KEY constraint. (%s)' % msg, 547)
        if 'CHECK constraint failed' in msg:
            return SqlError('The statement conflicted with a CHECK constraint. (%s)' % msg, 547)
        m = re.match(r'near "(.*)": syntax error', msg)
        if m:
            return SqlError("Incorrect syntax near '%s'." % m.group(1), 102, 15)
        m = re.match(r'table "?(.+?)"? already exists', msg)
        if m:
            return SqlError("There is already an object named '%s' in the database." % m.group(1), 2714)
        m = re.match(r'no such function: (\w+)', msg)
        if m:
            return SqlError("'%s' is not a recognized built-in function name." % m.group(1), 195, 15)
        m = re.match(r'You did not supply a value for binding parameter (\S+?)\.?$', msg)
        if m:
            return SqlError('Must declare the scalar variable "%s".' % m.group(1).replace(':', '@'), 137, 15)
        if 'database is locked' in msg:
            return SqlError('Lock request time out period exceeded. (SQLite: database is locked)', 1222)
        return SqlError(msg, 50000)

    def eval_cond(self, toks):
        sql = 'SELECT CASE WHEN %s THEN 1 ELSE 0 END' % translate(toks, Ctx())
        r = self.execute(sql).fetchone()
        return bool(r and r[0])

    def eval_expr(self, toks, ctx=None):
        r = self.execute('SELECT %s' % translate(toks, ctx or Ctx())).fetchone()
        return r[0] if r else None

    def exec_stmt(self, st, resp):
        u = st[0].t.upper() if st[0].k == 'id' else ''
        ctx = Ctx()
        if u == 'WITH' and kw(at(st, 1), 'XMLNAMESPACES'):
            e = match_paren(st, 2)
            ns = []
            for part in split_commas(st[3:e]):
                if kw(part[0], 'DEFAULT'):
                    ns.append('=' + part[1].v)
                else:
                    ns.append('%s=%s' % (nm(part[-1]), part[0].v))
            ctx.nsmap = '\x1f'.join(ns)
            st = st[e + 1:]
            u = st[0].t.upper() if st[0].k == 'id' else ''
        if u in ('SELECT', 'WITH') or op(st[0], '('):
            return self.do_select(st, ctx, resp)
        if u in ('INSERT', 'UPDATE', 'DELETE', 'MERGE'):
            return self.do_dml(st, ctx, resp, u)
        if u == 'TRUNCATE':
            parts, _ = name_parts(st, 2)
            name = nm(obj_parts(parts)[-1])
            self.execute('DELETE FROM %s' % render_name(parts))
            if self.has_identity(name):
                self.execute('DELETE FROM %ssqlite_sequence WHERE name = ? COLLATE NOCASE' %
                             ('temp.' if name.startswith('#') else 'main.'), (name,))
            resp.done(0, None)
            return
        if u in ('CREATE', 'ALTER', 'DROP'):
            self.do_ddl(st, ctx, resp, u)
            self.cols_cache = {}
            self.ident_cache = {}
            return
        if u == 'BEGIN' and kw(at(st, 1), 'TRAN', 'TRANSACTION', 'DISTRIBUTED'):
            return self.begin(resp)
        if u == 'COMMIT':
            return self.commit(resp)
        if u == 'ROLLBACK':
            return self.rollback(resp)
        if u == 'SAVE':
            return
        if u == 'DECLARE':
            return self.do_declare(st, ctx)
        if u == 'SET':
            return self.do_set(st, ctx)
        if u == 'USE':
            return self.use(nm(st[1]), resp)
        if u == 'PRINT':
            resp.info(0, _s(self.eval_expr(st[1:], ctx)) or '', cls=0)
            return
        if u == 'RAISERROR':
            args = split_commas(st[2:match_paren(st, 1)])
            vals = [self.eval_expr(a, ctx) for a in args]
            msg = _s(vals[0]) or ''
            rest = list(vals[3:])
            msg = re.sub(r'%[-+ 0#]*\d*(?:\.\d+)?[sdiuxX]', lambda m: _s(rest.pop(0)) if rest else '', msg)
            sev = int(vals[1] or 16) if len(vals) > 1 else 16
            if sev >= 11:
                raise SqlError(msg, 50000, min(sev, 16), int(vals[2] or 1) if len(vals) > 2 else 1)
            resp.info(50000, msg, cls=sev)
            return
        if u == 'THROW':
            args = split_commas(st[1:])
            vals = [self.eval_expr(a, ctx) for a in args]
            raise SqlError(_s(vals[1]), int(vals[0]), 16, int(vals[2]))
        if u == 'RETURN':
            raise BatchReturn()
        if u in ('EXEC', 'EXECUTE'):
            if op(at(st, 1), '('):
                sql = _s(self.eval_expr(st[2:match_paren(st, 1)], ctx))
                saved = (self.params, self.ptypes)
                stmts = split_statements(tokenize(sql))
                self.run_range(stmts, 0, len(stmts), resp)
                self.params, self.ptypes = saved
                return
            raise SqlError("Could not find stored procedure '%s'." % nm(st[1]), 2812)
        if u == 'WAITFOR':
            return self.do_waitfor(st, ctx, resp)
        if u in ('GRANT', 'DENY', 'REVOKE', 'GO'):
            return
        raise SqlError("Incorrect syntax near '%s'." % st[0].t, 102, 15)

    def do_waitfor(self, st, ctx, resp):
        """WAITFOR DELAY 'hh:mm:ss' and the Service Broker WAITFOR(RECEIVE ...) of SqlDependency: no
        change notification ever arrives, so RECEIVE gives no rows after its TIMEOUT."""
        if kw(at(st, 1), 'DELAY'):
            d = parse_dt(_s(self.eval_expr(st[2:], ctx)))
            resp.wait_ms = (d.hour * 3600 + d.minute * 60 + d.second) * 1000 + d.microsecond // 1000 if d else 0
            return
        if op(at(st, 1), '(') and kw(at(st, 2), 'RECEIVE'):
            e = match_paren(st, 1)
            ms = -1
            if op(at(st, e + 1), ',') and kw(at(st, e + 2), 'TIMEOUT'):
                ms = int(self.eval_expr(st[e + 3:], ctx) or 0)
            resp.wait_ms = ms if ms >= 0 else 60000
            names = ['message_type_name', 'conversation_handle', 'message_body']
            resp.rows(names, [('nvarchar', 256, None), ('uniqueidentifier', None, None), ('nvarchar', -1, None)], [])
            resp.done(CMD_SELECT, 0, nocount=self.nocount)
            return
        raise SqlError("Incorrect syntax near 'WAITFOR'.", 102, 15)

    def do_declare(self, st, ctx):
        for part in split_commas(st[1:]):
            if not part or part[0].k != 'var':
                raise SqlError("Incorrect syntax near 'DECLARE'.", 102, 15)
            name = part[0].t.lower()
            k = 2 if kw(at(part, 1), 'AS') else 1
            if kw(at(part, k), 'TABLE', 'CURSOR'):
                raise SqlError('Table variables and cursors are not supported by this stand-in.', 50000)
            eq = next((x for x in range(k, len(part)) if op(part[x], '=')), None)
            t = parse_decl(type_text(part[k:eq] if eq else part[k:]))
            self.ptypes[name] = t
            val = None
            if eq:
                val = self.eval_expr(part[eq + 1:], ctx)
                val = cast_value(val, t) if t else val
            self.params[name[1:]] = val

    def do_set(self, st, ctx):
        if st[1].k == 'var':
            name = st[1].t.lower()
            if name not in self.ptypes and name[1:] not in self.params:
                raise SqlError('Must declare the scalar variable "%s".' % st[1].t, 137, 15)
            o = st[2].t
            val = self.eval_expr(st[3:] if o == '=' else st[3:], ctx)
            if o != '=' and o in '+-*/':
                cur = self.params.get(name[1:])
                val = f_add(cur, val) if o == '+' else f_sub(cur, val) if o == '-' else None
            t = self.ptypes.get(name)
            self.params[name[1:]] = cast_value(val, t) if t else val
            return
        what = st[1].t.upper() if st[1].k == 'id' else ''
        if what == 'NOCOUNT':
            self.nocount = kw(at(st, 2), 'ON')
            return
        if what in IGNORED_SET:
            return
        raise SqlError("Incorrect syntax near 'SET'.", 102, 15)

    def do_select(self, st, ctx, resp):
        si = 0
        while si < len(st) and not kw(st[si], 'SELECT'):
            if op(st[si], '('):
                si = match_paren(st, si)
            si += 1
        if si >= len(st):
            raise SqlError("Incorrect syntax near '%s'." % st[0].t, 102, 15)
        items, j = select_list(st, si)
        if items and items[0] and items[0][0].k == 'var' and op(at(items[0], 1), '='):
            names, exprs = [], []
            for it in items:
                if it[0].k != 'var' or not op(at(it, 1), '='):
                    raise SqlError('A SELECT statement that assigns a value to a variable must not be combined '
                                   'with data-retrieval operations.', 141)
                names.append(it[0].t.lower())
                if exprs:
                    exprs.append(Tok('op', ','))
                exprs.extend(it[2:])
            rows = self.execute(translate(st[:si + 1] + exprs + st[j:], ctx)).fetchall()
            if rows:
                for name, v in zip(names, rows[-1]):
                    t = self.ptypes.get(name)
                    self.params[name[1:]] = cast_value(v, t) if t else v
            self.rowcount = len(rows)
            return
        typer = Typer(self, self.ptypes)
        if kw(at(st, j), 'INTO'):
            parts, k = name_parts(st, j + 1)
            tname = nm(obj_parts(parts)[-1])
            rest = st[:j] + st[k:]
            cols = typer.select(rest) or []
            cur = self.execute(translate(rest, ctx))
            rows = cur.fetchall()
            names = [d[0] for d in cur.description]
            types = [c[1] for c in cols] if len(cols) == len(names) else [None] * len(names)
            if len(cols) == len(names):
                names = [c[0] or 'Column%d' % (x + 1) for x, c in enumerate(cols)]
            defs = []
            for cn, t in zip(names, types):
                d = decl_of(t)
                defs.append('%s %s%s' % (qid(cn), d, ' COLLATE NOCASE' if is_char(t) else ''))
            self.execute('CREATE %sTABLE %s (%s)' % ('TEMP ' if tname.startswith('#') else '', qid(tname), ', '.join(defs)))
            if rows:
                self.conn.executemany('INSERT INTO %s VALUES (%s)' % (qid(tname), ','.join('?' * len(names))), rows)
            self.rowcount = len(rows)
            self.cols_cache = {}
            resp.done(CMD_INSERT, len(rows), nocount=self.nocount)
            return
        cur = self.execute(translate(st, ctx))
        rows = cur.fetchall()
        names = [d[0] for d in cur.description]
        types = [None] * len(names)
        try:
            cols = typer.select(st)
            if cols and len(cols) == len(names):
                names = [c[0] for c in cols]
                types = [c[1] for c in cols]
            elif LOG:
                log('[%d]   column types from values (%s)' % (self.spid, cols))
        except Exception:
            if LOG:
                log('[%d]   type inference failed: %s' % (self.spid, traceback.format_exc()))
        resp.rows(names, types, rows)
        self.rowcount = len(rows)
        resp.done(CMD_SELECT, len(rows), nocount=self.nocount)

    def do_dml(self, st, ctx, resp, u):
        toks = list(st)
        if u == 'INSERT' and not kw(at(toks, 1), 'INTO'):
            toks.insert(1, Tok('id', 'INTO'))
        if u == 'DELETE':
            if not kw(at(toks, 1), 'FROM'):
                toks.insert(1, Tok('id', 'FROM'))
            if any(kw(t, 'FROM') for t in list(_depth0(toks))[2:]):
                raise SqlError('DELETE ... FROM with a join is not supported by this stand-in.', 50000)
        if u == 'UPDATE':
            toks = update_from(toks)
        if u == 'MERGE':
            raise SqlError('MERGE is not supported by this stand-in.', 50000)
        cur = self.execute(translate(toks, ctx))
        n = cur.rowcount
        if u == 'INSERT':
            parts, _ = name_parts(toks, 2)
            if n > 0 and self.has_identity(nm(obj_parts(parts)[-1])):
                self.scope_identity = cur.lastrowid
        self.rowcount = n
        resp.done({'INSERT': CMD_INSERT, 'UPDATE': CMD_UPDATE, 'DELETE': CMD_DELETE}[u], n, nocount=self.nocount)

    def alter_schema(self, table, fn):
        """Changes the stored CREATE TABLE text (defaults and constraints only): fn gets and returns
        the list of column/constraint definition texts."""
        r = self.conn.execute("SELECT sql FROM main.sqlite_master WHERE type = 'table' AND name = ? COLLATE NOCASE",
                              (table,)).fetchone()
        if not r:
            raise SqlError("Cannot find the object \"%s\" because it does not exist or you do not have permissions." % table, 4902)
        sql = r[0]
        p = sql.index('(')
        e = sql.rindex(')')
        defs = []
        cur = ''
        d = 0
        q = None
        for ch in sql[p + 1:e]:
            if q:
                q = None if ch == q else q
            elif ch in '"\'[':
                q = ']' if ch == '[' else ch
            elif ch == '(':
                d += 1
            elif ch == ')':
                d -= 1
            elif ch == ',' and d == 0:
                defs.append(cur.strip())
                cur = ''
                continue
            cur += ch
        defs.append(cur.strip())
        new = sql[:p + 1] + ', '.join(fn(defs)) + sql[e:]
        ver = self.conn.execute('PRAGMA schema_version').fetchone()[0]
        self.conn.execute('PRAGMA writable_schema=ON')
        try:
            self.conn.execute("UPDATE main.sqlite_master SET sql = ? WHERE type = 'table' AND name = ? COLLATE NOCASE",
                              (new, table))
            self.conn.execute('PRAGMA schema_version=%d' % (ver + 1))
        finally:
            self.conn.execute('PRAGMA writable_schema=OFF')

    def do_ddl(self, st, ctx, resp, u):
        v = st[1].t.upper() if st[1].k == 'id' else ''
        if u == 'CREATE' and v == 'TABLE':
            parts, j = name_parts(st, 2)
            name = nm(obj_parts(parts)[-1])
            e = match_paren(st, j)
            for sql in create_table_sql(name, name.startswith('#'), split_commas(st[j + 1:e]), ctx):
                self.execute(sql)
        elif u == 'CREATE' and v in ('UNIQUE', 'CLUSTERED', 'NONCLUSTERED', 'INDEX'):
            k = 1
            unique = False
            while not kw(st[k], 'INDEX'):
                unique = unique or kw(st[k], 'UNIQUE')
                k += 1
            iname = nm(st[k + 1])
            parts, j = name_parts(st, k + 3)
            tname = nm(obj_parts(parts)[-1])
            e = match_paren(st, j)
            temp = tname.startswith('#')
            self.execute('CREATE %sINDEX IF NOT EXISTS %s%s ON %s (%s)' % (
                'UNIQUE ' if unique else '', 'temp.' if temp else '', qid(tname + '__' + iname), qid(tname),
                ', '.join(index_cols(st[j + 1:e]))))
        elif u == 'CREATE' and v == 'VIEW':
            parts, j = name_parts(st, 2)
            k = next(x for x in range(j, len(st)) if kw(st[x], 'AS'))
            self.execute('CREATE VIEW %s AS %s' % (qid(nm(obj_parts(parts)[-1])), translate(st[k + 1:], ctx)))
        elif u == 'DROP' and v in ('TABLE', 'VIEW'):
            k = 2
            ifex = ''
            if kw(at(st, 2), 'IF') and kw(at(st, 3), 'EXISTS'):
                ifex = 'IF EXISTS '
                k = 4
            for part in split_commas(st[k:]):
                parts, _ = name_parts(part, 0)
                name = nm(obj_parts(parts)[-1])
                self.execute('DROP %s %s%s%s' % (v, ifex, 'temp.' if name.startswith('#') else '', qid(name)))
        elif u == 'DROP' and v == 'INDEX':
            k = 2
            if kw(at(st, 2), 'IF') and kw(at(st, 3), 'EXISTS'):
                k = 4
            for part in split_commas(st[k:]):
                if kw(at(part, 1), 'ON'):
                    iname, tname = nm(part[0]), nm(obj_parts(name_parts(part, 2)[0])[-1])
                else:
                    ps = obj_parts(name_parts(part, 0)[0])
                    tname, iname = nm(ps[-2]), nm(ps[-1])
                self.execute('DROP INDEX IF EXISTS %s' % qid(tname + '__' + iname))
        elif u == 'ALTER' and v == 'TABLE':
            parts, j = name_parts(st, 2)
            tname = nm(obj_parts(parts)[-1])
            if kw(at(st, j), 'WITH') and kw(at(st, j + 1), 'CHECK', 'NOCHECK'):
                j += 2
            if kw(at(st, j), 'ADD') and not kw(at(st, j + 1), 'CONSTRAINT', 'PRIMARY', 'FOREIGN', 'UNIQUE', 'CHECK', 'DEFAULT'):
                for d in split_commas(st[j + 1:]):
                    if kw(d[0], 'COLUMN'):
                        d = d[1:]
                    sql = column_def(d, ctx, [])[0]
                    self.execute('ALTER TABLE %s ADD COLUMN %s' % (qid(tname), sql))
            elif kw(at(st, j), 'ADD'):
                for d in split_commas(st[j + 1:]):
                    self.alter_add(tname, d, ctx)
            elif kw(at(st, j), 'DROP') and kw(at(st, j + 1), 'COLUMN'):
                for part in split_commas(st[j + 2:]):
                    self.execute('ALTER TABLE %s DROP COLUMN %s' % (qid(tname), qid(nm(part[0]))))
            elif LOG:
                log('[%d]   ignored: %s' % (self.spid, render(st)))
        else:
            log('ignored (not supported here): %s' % render(st)[:200])
        resp.done(0, None)

    def alter_add(self, tname, d, ctx):
        if kw(d[0], 'CONSTRAINT'):
            cname = nm(d[1])
            d = d[2:]
        else:
            cname = 'c%d' % len(d)
        if kw(d[0], 'DEFAULT'):
            fi = max(x for x in range(len(d)) if kw(d[x], 'FOR'))
            col = nm(d[fi + 1]).lower()
            expr = translate(d[1:fi], ctx)

            def add_default(defs):
                out = []
                for dd in defs:
                    t0 = tokenize(dd)
                    if t0 and is_name(t0[0]) and nm(t0[0]).lower() == col:
                        dd += ' DEFAULT (%s)' % expr
                    out.append(dd)
                return out
            self.alter_schema(tname, add_default)
            return
        kind, r = table_constraint(d, ctx)
        if kind in ('PK', 'UNIQUE'):
            self.execute('CREATE UNIQUE INDEX IF NOT EXISTS %s ON %s (%s)' % (qid(tname + '__' + cname), qid(tname), ', '.join(r)))
        elif kind in ('FK', 'CHECK'):
            self.alter_schema(tname, lambda defs: defs + [r])


class BatchReturn(Exception):
    pass


def decl_of(t):
    if t is None:
        return ''
    base, n, s = t
    if base == 'decimal':
        return 'decimal(%d,%d)' % (n, s)
    if base in ('text', 'ntext', 'xml', 'image', 'time'):
        return base
    if base in CHAR_TYPES or base in BIN_TYPES:
        return '%s(%s)' % (base, -1 if n is None or n < 0 else n)
    return base


def update_from(toks):
    """UPDATE x SET .. FROM A x [INNER] JOIN B ON c .. WHERE w -> UPDATE A AS x SET .. FROM B .. WHERE c AND (w)."""
    top = []
    d = 0
    for k, t in enumerate(toks):
        if op(t, '('):
            d += 1
        elif op(t, ')'):
            d -= 1
        elif d == 0:
            top.append(k)
    fi = next((k for k in top if kw(toks[k], 'FROM')), None)
    if fi is None:
        return toks
    wi = next((k for k in top if k > fi and kw(toks[k], 'WHERE')), len(toks))
    tparts, si = name_parts(toks, 1)
    target = nm(obj_parts(tparts)[-1]).lower()
    src = toks[fi + 1:wi]
    parts, k = name_parts(src, 0)
    tname = obj_parts(parts)
    alias = None
    if kw(at(src, k), 'AS'):
        k += 1
    if at(src, k) is not None and is_name(src[k]) and not kw(src[k], *ALIAS_STOP):
        alias = src[k]
        k += 1
    if target not in (nm(tname[-1]).lower(), nm(alias).lower() if alias else None):
        raise SqlError('UPDATE ... FROM whose first source is not the updated table is not supported here.', 50000)
    rest = src[k:]
    conds = []
    if rest:
        j = 0
        while kw(at(rest, j), 'INNER'):
            j += 1
        if not kw(at(rest, j), 'JOIN'):
            raise SqlError('UPDATE ... FROM with this join is not supported by this stand-in.', 50000)
        j += 1
        on = next(x for x in range(j, len(rest)) if kw(rest[x], 'ON'))
        first = rest[j:on]
        e = on + 1
        dd = 0
        while e < len(rest):
            if op(rest[e], '('):
                dd += 1
            elif op(rest[e], ')'):
                dd -= 1
            elif dd == 0 and kw(rest[e], 'INNER', 'LEFT', 'RIGHT', 'FULL', 'CROSS', 'JOIN'):
                break
            e += 1
        conds = rest[on + 1:e]
        rest = first + rest[e:]
    out = [toks[0], raw(render_name(parts))]
    if alias is not None:
        out += [Tok('id', 'AS'), alias]
    out += toks[si:fi]
    if rest:
        out += [Tok('id', 'FROM')] + rest
    where = toks[wi + 1:] if wi < len(toks) else []
    if conds or where:
        out += [Tok('id', 'WHERE')]
        if conds:
            out += [Tok('op', '(')] + conds + [Tok('op', ')')]
        if conds and where:
            out += [Tok('id', 'AND')]
        if where:
            out += [Tok('op', '(')] + where + [Tok('op', ')')]
    return out


# ---------------------------------------------------------------------------------------------
# TDS tokens
# ---------------------------------------------------------------------------------------------

COLLATION = bytes([0x0E, 0x04, 0xD0, 0x00, 0x00])    # Hungarian_CI_AS (LCID 0x040E, code page 1250)
SERVER_NAME = 'localhost'


def b_varchar(s):
    b = (s or '').encode('utf-16-le')
    return bytes([len(b) // 2]) + b


def us_varchar(s):
    b = (s or '').encode('utf-16-le')
    return struct.pack('<H', len(b) // 2) + b


def plp(b):
    if b is None:
        return b'\xff' * 8
    out = struct.pack('<Q', len(b))
    if b:
        out += struct.pack('<I', len(b)) + b
    return out + b'\x00\x00\x00\x00'


def dt_bytes(d):
    days = (d.date() - BASE_DATE.date()).days
    secs = d.hour * 3600 + d.minute * 60 + d.second
    ticks = int(round((secs + d.microsecond / 1e6) * 300))
    if ticks >= 25920000:
        days += 1
        ticks -= 25920000
    return struct.pack('<iI', days, ticks)


def dec_size(p):
    return 4 if p <= 9 else 8 if p <= 19 else 12 if p <= 28 else 16


def guess_type(vals):
    t = None
    for v in vals:
        if v is None:
            continue
        if isinstance(v, bool) or isinstance(v, int):
            if t is None or t[0] == 'int':
                t = T_INT if -2 ** 31 <= v < 2 ** 31 else T_BIGINT
        elif isinstance(v, float):
            if t is None or t[0] in INT_TYPES:
                t = T_FLOAT
        elif isinstance(v, bytes):
            return ('varbinary', -1, None)
        else:
            return ('nvarchar', -1, None)
    return t or T_INT


def wire_of(t, vals):
    """Wire form of a result column: (kind, a, b)."""
    if t is None:
        t = guess_type(vals)
    base, n, s = t
    if base in INT_TYPES:
        return ('int', INT_TYPES[base], None)
    if base == 'bit':
        return ('bit', 1, None)
    if base == 'decimal':
        return ('dec', n or 18, s or 0)
    if base == 'float':
        return ('flt', 8, None)
    if base == 'real':
        return ('flt', 4, None)
    if base in DATE_TYPES:
        return ('dt', 8, None)
    if base == 'uniqueidentifier':
        return ('guid', 16, None)
    if base in BIN_TYPES:
        if n is None or n <= 0 or n > 8000 or any(isinstance(v, (bytes, str)) and len(v) > n for v in vals):
            n = -1
        return ('bin', n, None)
    if n is None or n <= 0 or n > 4000 or base in ('text', 'ntext', 'xml') or \
            any(v is not None and len(_s(v)) > n for v in vals):
        n = -1
    return ('str', n, None)


def typeinfo(w):
    k, a, b = w
    if k == 'int':
        return bytes([0x26, a])
    if k == 'bit':
        return bytes([0x68, 1])
    if k == 'dec':
        return bytes([0x6A, dec_size(a) + 1, a, b])
    if k == 'flt':
        return bytes([0x6D, a])
    if k == 'dt':
        return bytes([0x6F, 8])
    if k == 'guid':
        return bytes([0x24, 16])
    if k == 'bin':
        return bytes([0xA5]) + struct.pack('<H', 0xFFFF if a == -1 else a)
    return bytes([0xE7]) + struct.pack('<H', 0xFFFF if a == -1 else a * 2) + COLLATION


def encode_value(w, v):
    k, a, b = w
    if k == 'str':
        if v is None:
            return plp(None) if a == -1 else b'\xff\xff'
        data = _s(v).encode('utf-16-le')
        return plp(data) if a == -1 else struct.pack('<H', len(data)) + data
    if k == 'bin':
        if v is None:
            return plp(None) if a == -1 else b'\xff\xff'
        data = cast_value(v, ('varbinary', -1, None))
        return plp(data) if a == -1 else struct.pack('<H', len(data)) + data
    if v is None:
        return b'\x00'
    if k == 'int':
        x = cast_value(v, ({1: 'tinyint', 2: 'smallint', 4: 'int', 8: 'bigint'}[a], None, None))
        return bytes([a]) + x.to_bytes(a, 'little', signed=(a != 1))
    if k == 'bit':
        return b'\x01' + bytes([cast_value(v, T_BIT)])
    if k == 'dec':
        d = to_decimal(v).quantize(decimal.Decimal(1).scaleb(-b), rounding=decimal.ROUND_HALF_UP)
        size = dec_size(a)
        mag = abs(int(d.scaleb(b)))
        return bytes([size + 1, 1 if d >= 0 else 0]) + mag.to_bytes(size, 'little')
    if k == 'flt':
        x = cast_value(v, T_FLOAT)
        return b'\x08' + struct.pack('<d', x) if a == 8 else b'\x04' + struct.pack('<f', x)
    if k == 'dt':
        return b'\x08' + dt_bytes(need_dt(v))
    if k == 'guid':
        return b'\x10' + uuid.UUID(cast_value(v, ('uniqueidentifier', None, None))).bytes_le
    raise ValueError(k)


class Response(object):
    """The tokens of one reply; DONE tokens get their final status in finish()."""

    def __init__(self):
        self.items = []
        self.err = False
        self.wait_ms = 0

    def add(self, b):
        self.items.append(b)

    def done(self, cmd, count, error=False, nocount=False):
        self.items.append(('done', cmd, None if nocount else count, error))
        if error:
            self.err = True

    def info(self, number, msg, cls=0, state=1):
        self._msg(0xAB, number, msg, cls, state)

    def error(self, number, msg, cls=16, state=1):
        self._msg(0xAA, number, msg, cls, state)

    def _msg(self, tok, number, msg, cls, state):
        body = struct.pack('<iBB', number, state, cls) + us_varchar(msg) + b_varchar(SERVER_NAME) + b_varchar('') + \
            struct.pack('<i', 1)
        self.add(bytes([tok]) + struct.pack('<H', len(body)) + body)

    def envchange_str(self, typ, new, old):
        body = bytes([typ]) + b_varchar(new) + b_varchar(old)
        self.add(b'\xE3' + struct.pack('<H', len(body)) + body)

    def envchange_bin(self, typ, new, old):
        body = bytes([typ]) + bytes([len(new)]) + new + bytes([len(old)]) + old
        self.add(b'\xE3' + struct.pack('<H', len(body)) + body)

    def envchange_tran(self, typ, new, old):
        self.envchange_bin(typ, struct.pack('<Q', new) if new else b'', struct.pack('<Q', old) if old else b'')

    def rows(self, names, types, rows):
        cols = list(zip(*rows)) if rows else [[] for _ in names]
        wires = []
        for x, t in enumerate(types):
            try:
                wires.append(wire_of(t, cols[x]))
            except Exception:
                wires.append(wire_of(None, cols[x]))
        meta = bytearray(b'\x81' + struct.pack('<H', len(names)))
        for name, w in zip(names, wires):
            meta += struct.pack('<IH', 0, 0x0009) + typeinfo(w) + b_varchar((name or '')[:128])
        self.add(bytes(meta))
        for r in rows:
            out = bytearray(b'\xD1')
            for x, v in enumerate(r):
                try:
                    out += encode_value(wires[x], v)
                except (SqlError, ValueError, TypeError, OverflowError, decimal.InvalidOperation) as e:
                    log('column %s: value %r does not fit %s (%s); sent as NULL' % (names[x], v, wires[x], e))
                    out += encode_value(wires[x], None)
            self.add(bytes(out))

    def finish(self, rpc=False):
        out = bytearray()
        dones = [k for k, it in enumerate(self.items) if isinstance(it, tuple)]
        if not rpc and not dones:
            self.items.append(('done', 0, None, self.err))
            dones = [len(self.items) - 1]
        last = dones[-1] if dones else -1
        for k, it in enumerate(self.items):
            if not isinstance(it, tuple):
                out += it
                continue
            _, cmd, count, err = it
            status = (0x10 if count is not None else 0) | (0x02 if err else 0)
            if rpc or k != last:
                status |= 0x01
            out += bytes([0xFF if rpc else 0xFD]) + struct.pack('<HHQ', status, cmd, max(count or 0, 0))
        if rpc:
            out += b'\x79' + struct.pack('<i', 0)
            out += b'\xFE' + struct.pack('<HHQ', 0x02 if self.err else 0, 0xE0, 0)
        return bytes(out)


# ---------------------------------------------------------------------------------------------
# TDS requests
# ---------------------------------------------------------------------------------------------

FIXED_TYPES = {0x30: 1, 0x32: 1, 0x34: 2, 0x38: 4, 0x3A: 4, 0x3B: 4, 0x3C: 8, 0x3D: 8, 0x3E: 8, 0x7A: 4,
               0x7F: 8, 0x1F: 0}
PROC_IDS = {1: 'sp_cursor', 2: 'sp_cursoropen', 3: 'sp_cursorprepare', 4: 'sp_cursorexecute',
            5: 'sp_cursorprepexec', 6: 'sp_cursorunprepare', 7: 'sp_cursorfetch', 8: 'sp_cursoroption',
            9: 'sp_cursorclose', 10: 'sp_executesql', 11: 'sp_prepare', 12: 'sp_execute', 13: 'sp_prepexec',
            14: 'sp_prepexecrpc', 15: 'sp_unprepare'}


def skip_all_headers(d):
    if len(d) >= 4:
        total = struct.unpack_from('<I', d, 0)[0]
        if 4 <= total <= len(d) and total < 1024:
            return total
    return 0


def code_page(coll):
    if coll and len(coll) == 5:
        lcid = struct.unpack('<I', coll[:4])[0] & 0xFFFFF
        sort = coll[4]
        if lcid in (0x040E, 0x0405, 0x0415, 0x041A, 0x0418, 0x041B, 0x0424) or sort in (80, 81, 82, 83, 84):
            return 'cp1250'
        if lcid in (0x0419, 0x0402, 0x0422, 0x0423) or sort in (104, 105, 106, 107, 108):
            return 'cp1251'
    return 'cp1252'


def read_typeinfo(d, pos):
    t = d[pos]
    pos += 1
    info = {'type': t}
    if t in FIXED_TYPES:
        info['size'] = FIXED_TYPES[t]
    elif t in (0x26, 0x68, 0x6D, 0x6E, 0x6F, 0x24):
        info['maxlen'] = d[pos]
        pos += 1
    elif t in (0x6A, 0x6C, 0x37, 0x3F):
        info['maxlen'], info['prec'], info['scale'] = d[pos], d[pos + 1], d[pos + 2]
        pos += 3
    elif t == 0x28:
        pass
    elif t in (0x29, 0x2A, 0x2B):
        info['scale'] = d[pos]
        pos += 1
    elif t in (0xA7, 0xAF, 0xE7, 0xEF):
        info['maxlen'] = struct.unpack_from('<H', d, pos)[0]
        info['coll'] = d[pos + 2:pos + 7]
        pos += 7
    elif t in (0xA5, 0xAD):
        info['maxlen'] = struct.unpack_from('<H', d, pos)[0]
        pos += 2
    elif t in (0x23, 0x63, 0x22):
        info['maxlen'] = struct.unpack_from('<I', d, pos)[0]
        pos += 4
        if t != 0x22:
            info['coll'] = d[pos:pos + 5]
            pos += 5
    elif t == 0xF1:
        present = d[pos]
        pos += 1
        if present:
            for _ in range(2):
                pos += 1 + 2 * d[pos]
            pos += 2 + 2 * struct.unpack_from('<H', d, pos)[0]
        info['maxlen'] = 0xFFFF
    elif t == 0x62:
        info['maxlen'] = struct.unpack_from('<I', d, pos)[0]
        pos += 4
    else:
        raise SqlError('Parameter type 0x%02X is not supported by this stand-in.' % t, 8016)
    return info, pos


def read_plp(d, pos):
    total = struct.unpack_from('<Q', d, pos)[0]
    pos += 8
    if total == 0xFFFFFFFFFFFFFFFF:
        return None, pos
    out = bytearray()
    while True:
        n = struct.unpack_from('<I', d, pos)[0]
        pos += 4
        if n == 0:
            break
        out += d[pos:pos + n]
        pos += n
    return bytes(out), pos


def dec_value(b, scale):
    sign = b[0]
    v = decimal.Decimal(int.from_bytes(b[1:], 'little')).scaleb(-scale)
    return v if sign else -v


def time_value(b, scale):
    n = int.from_bytes(b, 'little')
    return datetime.timedelta(microseconds=n * 10 ** 6 // 10 ** scale)


def read_value(d, pos, info):
    """A parameter value as (python value, position)."""
    t = info['type']
    if t in FIXED_TYPES:
        n = info['size']
        b = d[pos:pos + n]
        pos += n
        return conv_fixed(t, b), pos
    if t in (0x26, 0x68, 0x6D, 0x6E, 0x6F, 0x24, 0x6A, 0x6C, 0x37, 0x3F, 0x28, 0x29, 0x2A, 0x2B):
        n = d[pos]
        pos += 1
        b = d[pos:pos + n]
        pos += n
        if n == 0:
            return None, pos
        if t == 0x26:
            return int.from_bytes(b, 'little', signed=(n != 1)), pos
        if t == 0x68:
            return bool(b[0]), pos
        if t == 0x6D:
            return struct.unpack('<d' if n == 8 else '<f', b)[0], pos
        if t == 0x6E:
            return conv_fixed(0x3C if n == 8 else 0x7A, b), pos
        if t == 0x6F:
            return conv_fixed(0x3D if n == 8 else 0x3A, b), pos
        if t == 0x24:
            return uuid.UUID(bytes_le=bytes(b)), pos
        if t in (0x6A, 0x6C, 0x37, 0x3F):
            return dec_value(b, info['scale']), pos
        if t == 0x28:
            return datetime.datetime(1, 1, 1) + datetime.timedelta(days=int.from_bytes(b, 'little')), pos
        if t == 0x29:
            return time_value(b, info['scale']), pos
        tl = n - 3 - (2 if t == 0x2B else 0)
        tm = time_value(b[:tl], info['scale'])
        days = int.from_bytes(b[tl:tl + 3], 'little')
        v = datetime.datetime(1, 1, 1) + datetime.timedelta(days=days) + tm
        if t == 0x2B:
            v += datetime.timedelta(minutes=struct.unpack('<h', b[tl + 3:tl + 5])[0])
        return v, pos
    if t in (0xA7, 0xAF, 0xE7, 0xEF, 0xA5, 0xAD, 0xF1):
        if info['maxlen'] == 0xFFFF:
            b, pos = read_plp(d, pos)
        else:
            n = struct.unpack_from('<H', d, pos)[0]
            pos += 2
            if n == 0xFFFF:
                return None, pos
            b = d[pos:pos + n]
            pos += n
        if b is None:
            return None, pos
        if t in (0xE7, 0xEF, 0xF1):
            return bytes(b).decode('utf-16-le'), pos
        if t in (0xA7, 0xAF):
            return bytes(b).decode(code_page(info.get('coll')), 'replace'), pos
        return bytes(b), pos
    if t in (0x23, 0x63, 0x22, 0x62):
        n = struct.unpack_from('<I', d, pos)[0]
        pos += 4
        if n == 0xFFFFFFFF:
            return None, pos
        b = bytes(d[pos:pos + n])
        pos += n
        if t == 0x63:
            return b.decode('utf-16-le'), pos
        if t == 0x23:
            return b.decode(code_page(info.get('coll')), 'replace'), pos
        return b, pos
    raise SqlError('Parameter type 0x%02X is not supported by this stand-in.' % t, 8016)


def conv_fixed(t, b):
    if t == 0x1F:
        return None
    if t == 0x30:
        return b[0]
    if t == 0x32:
        return bool(b[0])
    if t in (0x34, 0x38, 0x7F):
        return int.from_bytes(b, 'little', signed=True)
    if t == 0x3B:
        return struct.unpack('<f', b)[0]
    if t == 0x3E:
        return struct.unpack('<d', b)[0]
    if t == 0x3C:
        hi, lo = struct.unpack('<iI', b)
        return decimal.Decimal((hi << 32) | lo).scaleb(-4)
    if t == 0x7A:
        return decimal.Decimal(struct.unpack('<i', b)[0]).scaleb(-4)
    if t == 0x3D:
        days, ticks = struct.unpack('<iI', b)
        ms = int(round(ticks * 10 / 3.0))
        return BASE_DATE + datetime.timedelta(days=days, milliseconds=ms)
    if t == 0x3A:
        days, mins = struct.unpack('<HH', b)
        return BASE_DATE + datetime.timedelta(days=days, minutes=mins)
    raise SqlError('type 0x%02X' % t)


def param_type(info):
    t = info['type']
    if t in (0x26, 0x30, 0x34, 0x38, 0x7F):
        n = info.get('maxlen', info.get('size'))
        return ({1: 'tinyint', 2: 'smallint', 4: 'int', 8: 'bigint'}[n], None, None)
    if t in (0x68, 0x32):
        return T_BIT
    if t in (0x6A, 0x6C, 0x37, 0x3F):
        return ('decimal', info['prec'], info['scale'])
    if t in (0x6E, 0x3C, 0x7A):
        return ('decimal', 19, 4)
    if t in (0x6D, 0x3E, 0x3B):
        return T_FLOAT
    if t in (0x6F, 0x3D, 0x3A, 0x2A, 0x2B):
        return T_DT
    if t == 0x28:
        return ('date', None, None)
    if t in (0xE7, 0xEF, 0x63, 0xF1):
        return ('nvarchar', -1 if info.get('maxlen') in (0xFFFF, None) or t != 0xE7 else info['maxlen'] // 2, None)
    if t in (0xA7, 0xAF, 0x23):
        return ('varchar', -1 if info.get('maxlen') in (0xFFFF, None) or t == 0x23 else info['maxlen'], None)
    if t in (0xA5, 0xAD, 0x22):
        return ('varbinary', -1, None)
    if t == 0x24:
        return ('uniqueidentifier', None, None)
    return None


def sqlite_value(v):
    """A parameter value as stored in SQLite."""
    if isinstance(v, bool):
        return int(v)
    if isinstance(v, decimal.Decimal):
        return int(v) if v == v.to_integral_value() and abs(v) < 2 ** 63 else float(v)
    if isinstance(v, datetime.datetime):
        return fmt_dt(v)
    if isinstance(v, datetime.timedelta):
        s = int(v.total_seconds())
        return '%02d:%02d:%02d.%03d' % (s // 3600, s // 60 % 60, s % 60, v.microseconds // 1000)
    if isinstance(v, uuid.UUID):
        return str(v).upper()
    return v


def parse_rpc(d):
    pos = skip_all_headers(d)
    n = struct.unpack_from('<H', d, pos)[0]
    pos += 2
    if n == 0xFFFF:
        pid = struct.unpack_from('<H', d, pos)[0]
        pos += 2
        name = PROC_IDS.get(pid, 'proc#%d' % pid)
    else:
        name = bytes(d[pos:pos + 2 * n]).decode('utf-16-le')
        pos += 2 * n
    pos += 2
    params = []
    while pos < len(d):
        if d[pos] in (0x80, 0xFF):
            break
        nl = d[pos]
        pos += 1
        pname = bytes(d[pos:pos + 2 * nl]).decode('utf-16-le')
        pos += 2 * nl + 1
        info, pos = read_typeinfo(d, pos)
        val, pos = read_value(d, pos, info)
        params.append((pname, info, val))
    return name, params


def der_strings(b, out, depth=0):
    """GeneralString values of a DER blob (realm and names of a Kerberos ticket)."""
    i = 0
    while i < len(b) - 1 and depth < 16 and len(out) < 12:
        tag = b[i]
        ln = b[i + 1]
        i += 2
        if ln & 0x80:
            k = ln & 0x7F
            if k > 4:
                return
            ln = int.from_bytes(b[i:i + k], 'big')
            i += k
        v = b[i:i + ln]
        i += ln
        if tag == 0x1B:
            out.append(bytes(v).decode('latin-1'))
        elif tag & 0x20 or (tag == 0x04 and depth < 6):
            der_strings(v, out, depth + 1)


def describe_sspi(tok):
    if not tok:
        return 'no token'
    if tok[:8] == b'NTLMSSP\x00':
        return 'NTLM message type %d' % tok[8]
    strs = []
    try:
        der_strings(tok, strs)
    except Exception:
        pass
    if len(strs) >= 2:
        realm = strs[0]
        return 'Kerberos (SPNEGO) ticket for %s@%s' % ('/'.join(strs[1:3]), realm)
    return '%d-byte token' % len(tok)


# ---------------------------------------------------------------------------------------------
# Connections
# ---------------------------------------------------------------------------------------------

LOGINS = os.path.join(HERE, 'logins.txt')


def password(d):
    """The LOGIN7 password (MS-TDS 2.2.6.4): the client swapped each byte's nibbles, then XORed 0xA5."""
    o, n = struct.unpack_from('<HH', d, 44)
    return bytes((c ^ 0xA5) >> 4 | (c ^ 0xA5) << 4 & 0xF0 for c in d[o:o + 2 * n]).decode('utf-16-le', 'replace')


def sql_login_ok(user, pwd):
    """SQL Server authentication: a "login password" line of logins.txt (login case-insensitive)."""
    try:
        lines = open(LOGINS, encoding='utf-8').read().splitlines()
    except OSError:
        return False
    for line in lines:
        parts = line.strip().split(None, 1)
        if parts and not parts[0].startswith('#') and parts[0].lower() == user.lower():
            return len(parts) == 2 and parts[1] == pwd
    return False


_spid = [50]
_spid_lock = threading.Lock()

_spid = [50]
_spid_lock = threading.Lock()


class Handler(socketserver.BaseRequestHandler):
    def setup(self):
        self.packet_size = 4096
        self.pkt_id = 1
        self.sess = None
        with _spid_lock:
            _spid[0] += 1
            self.spid = _spid[0]

    def recv_exact(self, n):
        buf = bytearray()
        while len(buf) < n:
            chunk = self.request.recv(n - len(buf))
            if not chunk:
                return None
            buf += chunk
        return bytes(buf)

    def read_message(self):
        data = bytearray()
        mtype = None
        first_status = 0
        while True:
            h = self.recv_exact(8)
            if h is None:
                return None
            t, status, length = struct.unpack('>BBH', h[:4])
            body = self.recv_exact(length - 8) if length > 8 else b''
            if body is None:
                return None
            if mtype is None:
                mtype = t
                first_status = status
            data += body
            if status & 0x01:
                return mtype, first_status, bytes(data)

    def send(self, data, mtype=4):
        size = self.packet_size - 8
        out = bytearray()
        pos = 0
        while True:
            chunk = data[pos:pos + size]
            pos += size
            last = pos >= len(data)
            out += struct.pack('>BBHHBB', mtype, 1 if last else 0, len(chunk) + 8, self.spid, self.pkt_id, 0)
            out += chunk
            self.pkt_id = (self.pkt_id + 1) % 256
            if last:
                break
        self.request.sendall(bytes(out))

    def handle(self):
        try:
            while True:
                msg = self.read_message()
                if msg is None:
                    break
                mtype, status, data = msg
                if mtype == 0x12 and self.sess is None:
                    self.send(prelogin_reply())
                elif mtype == 0x10:
                    if not self.login(data):
                        break
                elif self.sess is None:
                    break
                elif mtype == 0x06:
                    if LOG:
                        log('[%d] attention' % self.spid)
                    self.send(b'\xFD' + struct.pack('<HHQ', 0x20, 0, 0))
                else:
                    if status & 0x18:
                        self.sess.reset()
                    resp = Response()
                    rpc = False
                    try:
                        if mtype == 0x01:
                            sql = bytes(data[skip_all_headers(data):]).decode('utf-16-le')
                            self.sess.run_batch(sql, resp)
                        elif mtype == 0x03:
                            rpc = True
                            self.rpc(data, resp)
                        elif mtype == 0x0E:
                            self.tm(data, resp)
                        elif mtype == 0x11:
                            pass
                        else:
                            raise SqlError('TDS message type %d is not supported by this stand-in.' % mtype)
                    except SqlError as e:
                        self.sess.fail(e, resp)
                    except Exception as e:
                        log('internal error: %s' % traceback.format_exc())
                        self.sess.fail(SqlError('TDS stand-in internal error: %s' % e, 50000), resp)
                    if resp.wait_ms > 0:
                        # WAITFOR: until the time is up or the client sends something (attention)
                        r, _, _ = select.select([self.request], [], [], min(resp.wait_ms, 600000) / 1000.0)
                        if LOG:
                            log('[%d] waited, %s' % (self.spid, 'interrupted' if r else 'time is up'))
                    self.send(resp.finish(rpc))
        except (ConnectionError, OSError):
            pass
        finally:
            if self.sess is not None:
                self.sess.close()

    def login(self, d):
        length, tdsver, pktsize = struct.unpack_from('<III', d, 0)
        of2 = d[25]

        def field(off):
            o, n = struct.unpack_from('<HH', d, off)
            return bytes(d[o:o + 2 * n]).decode('utf-16-le')

        host = field(36)
        user = field(40)
        app = field(48)
        database = field(68)
        so, sl = struct.unpack_from('<HH', d, 78)
        if sl == 0xFFFF and len(d) >= 94:
            sl = struct.unpack_from('<I', d, 90)[0]
        sspi = d[so:so + sl] if sl else b''
        integrated = bool(of2 & 0x80)
        if integrated:
            login = os.environ.get('TDS_STUB_WINDOWS_USER', 'QUAMENO\\quameno')
            how = 'Windows login (%s)' % describe_sspi(bytes(sspi))
            if LOG:
                log('[%d] SSPI token %s' % (self.spid, bytes(sspi).hex()))
        else:
            login = user
            how = 'SQL login %r' % user
        self.packet_size = max(512, min(pktsize or 4096, 32767))
        resp = Response()
        if not integrated and not sql_login_ok(user, password(d)):
            log('[%d] %s refused: unknown login or wrong password' % (self.spid, how))
            resp.error(18456, "Login failed for user '%s'." % login, 14, 1)
            resp.done(0, None, error=True)
            self.send(resp.finish())
            return False
        sess = Session(DATA_DIR, self.spid, login, host, app)
        try:
            sess.open(database or 'master')
        except SqlError as e:
            log('[%d] %s to %r refused: %s' % (self.spid, how, database, e.msg))
            resp.error(e.number, e.msg, e.cls, e.state)
            resp.error(18456, "Login failed for user '%s'." % login, 14, 1)
            resp.done(0, None, error=True)
            self.send(resp.finish())
            return False
        sess.login_db = sess.db_name
        log('[%d] %s from %s (%s) to database %s' % (self.spid, how, host, app, sess.db_name))
        resp.envchange_str(1, sess.db_name, 'master')
        resp.info(5701, "Changed database context to '%s'." % sess.db_name)
        resp.envchange_bin(7, COLLATION, b'')
        resp.envchange_str(2, 'us_english', '')
        resp.info(5703, 'Changed language setting to us_english.')
        ver = tdsver if tdsver >> 24 == 0x74 else (tdsver if tdsver >> 24 in (0x70, 0x71, 0x72, 0x73) else 0x74000004)
        body = b'\x01' + struct.pack('>I', ver) + b_varchar('Microsoft SQL Server') + bytes([15, 0, 0x07, 0xD0])
        resp.add(b'\xAD' + struct.pack('<H', len(body)) + body)
        resp.envchange_str(4, str(self.packet_size), '4096')
        resp.done(0, None)
        self.send(resp.finish())
        self.sess = sess
        return True

    def rpc(self, data, resp):
        name, params = parse_rpc(data)
        pname = name.lower().split('.')[-1]
        if LOG:
            log('[%d] rpc %s %s' % (self.spid, name, [(p[0], p[2]) for p in params]))
        if pname == 'sp_reset_connection':
            self.sess.reset()
            return
        if pname != 'sp_executesql':
            raise SqlError("Could not find stored procedure '%s'." % name, 2812)
        if not params:
            raise SqlError("Procedure or function 'sp_executesql' expects parameter '@statement', which was not supplied.", 201)
        stmt = params[0][2] or ''
        decl = params[1][2] if len(params) > 1 else ''
        declared = []
        for part in split_commas(tokenize(decl or '')):
            if part and part[0].k == 'var':
                declared.append((part[0].t.lower(), parse_decl(type_text(part[1:]))))
        values, types = {}, {}
        for k, (pn, info, val) in enumerate(params[2:]):
            name_ = pn.lower() if pn else (declared[k][0] if k < len(declared) else '@p%d' % k)
            values[name_[1:]] = sqlite_value(val)
            types[name_] = param_type(info)
        for dn, dt in declared:
            if dt is not None:
                types[dn] = dt
            values.setdefault(dn[1:], None)
        self.sess.run_batch(stmt, resp, values, types)

    def tm(self, d, resp):
        pos = skip_all_headers(d)
        rtype = struct.unpack_from('<H', d, pos)[0]
        pos += 2
        sess = self.sess
        if rtype == 5:
            sess.begin(resp)
        elif rtype in (7, 8):
            nl = d[pos + 1] if pos + 1 < len(d) else 0
            flags = d[pos + 1 + 2 * nl] if pos + 1 + 2 * nl < len(d) else 0
            if rtype == 7:
                while sess.trancount > 1:
                    sess.trancount -= 1
                sess.commit(resp)
            else:
                sess.rollback(resp)
            if flags & 1:
                sess.begin(resp)
        elif rtype == 9:
            pass
        else:
            raise SqlError('Distributed transactions are not supported by this stand-in.', 8501)
        resp.done(0, None)


def prelogin_reply():
    opts = [(0, bytes([15, 0, 0x07, 0xD0, 0, 0])), (1, b'\x02'), (2, b'\x00'), (3, b''), (4, b'\x00')]
    head = bytearray()
    body = bytearray()
    off = 5 * len(opts) + 1
    for tok, val in opts:
        head += struct.pack('>BHH', tok, off + len(body), len(val))
        body += val
    return bytes(head + b'\xFF' + body)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


DATA_DIR = os.environ.get('TDS_STUB_DATA') or os.path.join(HERE, 'data')


def load_script(dbname, path):
    """--load: (re)creates DATA_DIR/dbname.db and runs the script's GO-separated batches."""
    os.makedirs(DATA_DIR, exist_ok=True)
    target = db_file(DATA_DIR, dbname) or os.path.join(DATA_DIR, dbname + '.db')
    for suffix in ('', '-wal', '-shm', '-journal'):
        if os.path.exists(target + suffix):
            os.remove(target + suffix)
    raw_ = open(path, 'rb').read()
    if raw_[:2] in (b'\xff\xfe', b'\xfe\xff'):
        text = raw_.decode('utf-16')
    else:
        try:
            text = raw_.decode('utf-8-sig')
        except UnicodeDecodeError:
            text = raw_.decode('cp1250')
    sess = Session(DATA_DIR, 0, 'loader')
    sess.open(os.path.splitext(os.path.basename(target))[0], loading=True)
    sess.login_db = sess.db_name
    batches = re.split(r'(?im)^\s*GO\s*(?:--.*)?$', text)
    errors = 0
    for n, b in enumerate(batches):
        if not b.strip():
            continue
        resp = Response()
        try:
            stmts = split_statements(tokenize(b))
            # USE and CREATE DATABASE in a schema script refer to the database being loaded
            stmts = [s for s in stmts if not kw(s[0], 'USE') and not (kw(s[0], 'CREATE') and kw(at(s, 1), 'DATABASE'))]
            sess.run_range(stmts, 0, len(stmts), resp)
        except (BatchAbort, BatchReturn):
            pass
        except SqlError as e:
            sess.fail(e, resp)
        for it in resp.items:
            if isinstance(it, bytes) and it[:1] == b'\xAA':
                errors += 1
                msg_len = struct.unpack_from('<H', it, 9)[0]
                log('batch %d: error: %s\n    %s' % (n + 1, it[11:11 + 2 * msg_len].decode('utf-16-le'),
                                                      b.strip()[:300].replace('\n', '\n    ')))
    if sess.trancount:
        sess.conn.execute('COMMIT')
    tables = sess.conn.execute("SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%'").fetchone()[0]
    sess.close()
    log('loaded %s into %s: %d tables, %d errors' % (path, target, tables, errors))
    return errors


def main(argv):
    global DATA_DIR
    args = list(argv)
    port = int(os.environ.get('TDS_STUB_PORT', '1433'))
    load = None
    i = 0
    while i < len(args):
        a = args[i]
        if a == '--port':
            port = int(args[i + 1])
            i += 2
        elif a == '--data':
            DATA_DIR = os.path.abspath(args[i + 1])
            i += 2
        elif a == '--load':
            load = (args[i + 1], args[i + 2])
            i += 3
        elif a == '--serve':
            i += 1
        else:
            sys.stderr.write(__doc__)
            return 2
    if load:
        return 1 if load_script(*load) else 0
    os.makedirs(DATA_DIR, exist_ok=True)
    srv = Server(('127.0.0.1', port), Handler)
    print('tds stand-in: ready on 127.0.0.1:%d (data %s)' % (port, DATA_DIR), flush=True)
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass
    return 0


if __name__ == '__main__':
    sys.exit(main(sys.argv[1:]))
