#!/usr/bin/env python3
# Stand-in for Microsoft SQL Server, for this machine only (not part of the product): a small TDS 7.x
# server on 127.0.0.1 that runs the T-SQL the Quameno programs send on SQLite, one database file per
# database name. Python 3 standard library only. It translates only what the project's SQL texts
# (the programs', the schema's, the test data's and the tests') and Mono's SqlClient use.
"""TDS (MS-TDS 7.x) stand-in for SQL Server on SQLite.

Usage:
  python3 stubs/tds/tds_server.py [--port 1433] [--data DIR]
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
Supported: SELECT (joins, subqueries, TOP n, CASE, CAST/CONVERT, ISNULL, REPLACE, CHAR,
fn_varbintohexstr, GETDATE/GETUTCDATE, DATEADD/DATEDIFF by HOUR, OBJECT_ID, SCOPE_IDENTITY,
xmlcolumn.value under WITH XMLNAMESPACES), INSERT, UPDATE, DELETE, CREATE TABLE, DROP TABLE, IF with
one statement, TRUNCATE TABLE, USE; sp_executesql with typed parameters; transactions (TDS
transaction manager requests); sp_reset_connection; errors.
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
import os
import re
import select
import socketserver
import sqlite3
import struct
import sys
import threading
import traceback
import unicodedata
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
    s = str(v)
    try:
        m = DT_RE.match(s)
        if m:
            return _mk(*m.groups())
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


DATEPARTS = {'hour': 'hour', 'hh': 'hour'}


def _part(p):
    k = DATEPARTS.get(str(p).lower())
    if not k:
        raise SqlError("'%s' is not a recognized datepart option." % p, 155)
    return k


def f_dateadd(part, n, v):
    if n is None or v is None:
        return None
    d = need_dt(v)
    p = _part(part)
    n = int(float(n))
    if p == 'hour':
        d = d + datetime.timedelta(hours=n)
    return fmt_dt(d)


def f_datediff(part, a, b):
    if a is None or b is None:
        return None
    a = need_dt(a)
    b = need_dt(b)
    p = _part(part)
    unit = {'hour': 3600}.get(p)
    if unit:
        ta = int((a - BASE_DATE).total_seconds() // unit)
        tb = int((b - BASE_DATE).total_seconds() // unit)
        return tb - ta


# ---------------------------------------------------------------------------------------------
# T-SQL types
# ---------------------------------------------------------------------------------------------

INT_TYPES = {'tinyint': 1, 'smallint': 2, 'int': 4, 'bigint': 8}
DATE_TYPES = ('datetime', 'date')
CHAR_TYPES = ('varchar', 'nvarchar', 'char', 'nchar')
BIN_TYPES = ('varbinary', 'binary')
PRECEDENCE = ['datetime', 'date', 'float', 'decimal', 'bigint', 'int', 'smallint', 'tinyint', 'bit',
              'uniqueidentifier', 'nvarchar', 'nchar', 'varchar', 'char', 'varbinary', 'binary']

DECL_RE = re.compile(r'^\s*\[?(\w+)\]?(?:\s+\w+)?\s*(?:\(\s*(max|-?\d+)\s*(?:,\s*(\d+))?\s*\))?', re.I)


def parse_decl(s):
    """'nvarchar(50)' -> ('nvarchar', 50, None); unknown -> None."""
    if not s:
        return None
    m = DECL_RE.match(s)
    if not m:
        return None
    base = m.group(1).lower()
    p = m.group(2)
    sc = m.group(3)
    if base in ('decimal', 'numeric'):
        return ('decimal', int(p) if p else 18, int(sc) if sc else 0)
    if base in CHAR_TYPES or base in BIN_TYPES:
        if p is None:
            n = 30
        else:
            n = -1 if p.lower() == 'max' else int(p)
        return (base, n, None)
    if base in INT_TYPES or base in DATE_TYPES or base in ('bit', 'float', 'uniqueidentifier'):
        return (base, None, None)
    return None


def is_char(t):
    return t is not None and t[0] in CHAR_TYPES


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
    if a[0] == 'decimal' or b[0] == 'decimal':
        (p1, s1), (p2, s2) = dec_of(a), dec_of(b)
        if op in '+-&|^':
            s = max(s1, s2)
            return fit38(max(p1 - s1, p2 - s2) + s + 1, s)
        if op == '*':
            return fit38(p1 + p2 + 1, s1 + s2)
    if a[0] in INT_TYPES or b[0] in INT_TYPES:
        ra = INT_TYPES.get(a[0], 0)
        rb = INT_TYPES.get(b[0], 0)
        return (a[0] if ra >= rb else b[0], None, None) if max(ra, rb) >= 4 else ('int', None, None)
    return combine(a, b)


# ---------------------------------------------------------------------------------------------
# Conversions (CAST/CONVERT and values of typed result columns)
# ---------------------------------------------------------------------------------------------

def to_decimal(v):
    if isinstance(v, decimal.Decimal):
        return v
    if isinstance(v, float):
        return decimal.Decimal(repr(v))
    return decimal.Decimal(int(v))


def fmt_num(v):
    if isinstance(v, float):
        if v.is_integer() and abs(v) < 1e15:
            return str(int(v))
        return '%.15g' % v
    return str(v)


def cast_value(v, typ):
    return _cast(v, typ if isinstance(typ, tuple) else parse_decl(typ))


def _cast(v, t):
    if v is None or t is None:
        return v
    base, n, sc = t
    if base in INT_TYPES:
        v = int(v)
        lim = 1 << (8 * INT_TYPES[base] - 1)
        if base == 'tinyint' and not 0 <= v <= 255 or base != 'tinyint' and not -lim <= v < lim:
            raise SqlError('Arithmetic overflow error converting expression to data type %s.' % base, 8115)
        return v
    if base == 'bit':
        return 1 if v else 0
    if base == 'decimal':
        d = to_decimal(v).quantize(decimal.Decimal(1).scaleb(-sc), rounding=decimal.ROUND_HALF_UP)
        return int(d) if sc == 0 else float(d)
    if base in DATE_TYPES:
        d = need_dt(v)
        if base == 'date':
            d = datetime.datetime(d.year, d.month, d.day)
        return fmt_dt(d)
    if base in CHAR_TYPES:
        if isinstance(v, bytes):
            s = v.decode('utf-16-le', 'replace') if base.startswith('n') else v.decode('latin-1')
        elif isinstance(v, str):
            s = v
        else:
            s = fmt_num(v)
        if n is not None and n > 0:
            s = s[:n]
        return s
    if base in BIN_TYPES:
        b = v
        if n is not None and n > 0:
            b = b[:n]
        return b
    return v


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

    steps = [s for s in p.split('/') if s]
    nodes = None
    first = True
    for st in steps:
        tag = qn(st) if st != '*' else '*'
        if first:
            cur = [root] if tag in ('*', root.tag) else []
        else:
            cur = []
            for n_ in nodes:
                cur.extend([c for c in n_ if tag == '*' or c.tag == tag])
        nodes = cur
        first = False
    vals = []
    for n_ in nodes:
        vals.append(''.join(n_.itertext()))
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


def cast_as(toks):
    """Index of the AS of CAST(expr AS type) among the tokens inside the parentheses."""
    d, asi = 0, None
    for k, t in enumerate(toks):
        if op(t, '('):
            d += 1
        elif op(t, ')'):
            d -= 1
        elif d == 0 and kw(t, 'AS'):
            asi = k
    return asi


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


STARTERS = {'SELECT', 'INSERT', 'UPDATE', 'DELETE', 'CREATE', 'DROP', 'TRUNCATE', 'IF', 'USE', 'WAITFOR'}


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
    top = list(_depth0(cur))
    if u == 'SELECT':
        if first == 'INSERT' and not any(kw(t, 'SELECT', 'VALUES') for t in top):
            return True
        if first == 'WITH' and not any(kw(t, 'SELECT', 'INSERT', 'UPDATE', 'DELETE') for t in top):
            return True
    return False


def split_statements(toks):
    stmts, cur = [], []
    depth = 0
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
                continue
            cur.append(t)
            continue
        u = t.t.upper() if t.k == 'id' else None
        if depth <= 0 and u in STARTERS and cur and not _continues(cur, u, toks, i):
            stmts.append(cur)
            cur = []
        cur.append(t)
    if cur:
        stmts.append(cur)
    return stmts


# ---------------------------------------------------------------------------------------------
# T-SQL -> SQLite
# ---------------------------------------------------------------------------------------------

FUNC_MAP = {
    'ISNULL': 'ifnull', 'GETDATE': 'tsql_getdate', 'GETUTCDATE': 'tsql_getutcdate',
    'SCOPE_IDENTITY': 'tsql_scope_identity', 'OBJECT_ID': 'tsql_object_id',
    'FN_VARBINTOHEXSTR': 'tsql_varbintohexstr', 'CHAR': 'tsql_char', 'REPLACE': 'tsql_replace',
    'DB_ID': 'tsql_db_id',
}
SYS_VIEWS = {'databases': 'sys_databases'}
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
    """The name chain a.b.c starting at i: (parts, next index)."""
    parts = [toks[i]]
    j = i + 1
    while op(at(toks, j), '.'):
        nx = at(toks, j + 1)
        if is_name(nx) or op(nx, '*'):
            parts.append(nx)
            j += 2
        else:
            break
    return parts, j


def obj_parts(parts):
    """Drops the schema (dbo) qualifier; sys.databases gives the stand-in's table."""
    names = list(parts)
    if len(names) == 2:
        sch = nm(names[0]).lower() if names[0].k != 'op' else ''
        obj = nm(names[1]).lower() if names[1].k != 'op' else ''
        if sch == 'sys' and obj in SYS_VIEWS:
            return [Tok('id', SYS_VIEWS[obj])]
        if sch == 'dbo':
            names = names[1:]
    return names


def render_name(parts):
    out = []
    for p in obj_parts(parts):
        out.append(render([p]))
    return '.'.join(out)


def type_text(toks):
    """[nvarchar](50) -> 'nvarchar(50)'."""
    s = ''
    for t in toks:
        s += nm(t) if t.k in ('id', 'qid') else t.t
    return s


def translate(toks, ctx):
    return render(arith_pass(group_parens(pass1(toks, ctx))))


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
                depth -= 1
                out.append(t)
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
                lim = render([toks[j]])
                j += 1
                if kw(out[-1], 'SELECT', 'DISTINCT', 'ALL'):
                    limits[depth] = lim
                i = j
                continue
            if u in ('NULL', 'NOT', 'AND', 'OR', 'SELECT', 'FROM', 'WHERE', 'IS', 'IN', 'AS', 'ON', 'CASE',
                     'WHEN', 'THEN', 'ELSE', 'END', 'BY', 'ORDER', 'GROUP', 'JOIN', 'LEFT', 'INNER', 'OUTER',
                     'SET', 'VALUES', 'INTO', 'INSERT', 'UPDATE', 'DELETE', 'EXISTS', 'LIKE', 'BETWEEN',
                     'DISTINCT', 'UNION', 'ALL', 'HAVING', 'DESC', 'ASC') and not op(at(toks, i + 1), '.') \
                    and not (u in ('LEFT',) and op(at(toks, i + 1), '(')):
                out.append(t)
                i += 1
                continue
        if k == 'str':
            out.append(Tok('str', t.t, norm_date_literal(t.v)))
            i += 1
            continue
        if is_name(t):
            parts, j = name_parts(toks, i)
            last = parts[-1]
            if op(at(toks, j), '(') and last.k in ('id', 'qid'):
                r = call(parts, toks, j, ctx)
                if r is not None:
                    out.append(r[0])
                    i = r[1]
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
    qual = parts[:-1]

    def args():
        if not inner:
            return []
        return [translate(a, ctx) for a in split_commas(inner)]

    if qual and fname == 'VALUE' and nm(qual[0]).lower() not in ('master', 'dbo', 'sys'):
        obj = render_name(parts[:-1])
        a = args()
        return raw('tsql_xmlvalue(%s, %s, %s, %s)' % (obj, a[0], a[1], sqlstr(ctx.nsmap))), e + 1
    if fname == 'CAST':
        asi = cast_as(inner)
        return raw('tsql_cast(%s, %s)' % (translate(inner[:asi], ctx), sqlstr(type_text(inner[asi + 1:])))), e + 1
    if fname == 'CONVERT':
        ps = split_commas(inner)
        return raw('tsql_convert(%s, %s)' % (sqlstr(type_text(ps[0])), translate(ps[1], ctx))), e + 1
    if fname in ('DATEADD', 'DATEDIFF'):
        ps = split_commas(inner)
        part = nm(ps[0][0]) if ps[0][0].k != 'str' else ps[0][0].v
        rest = [translate(a, ctx) for a in ps[1:]]
        fn = {'DATEADD': 'tsql_dateadd', 'DATEDIFF': 'tsql_datediff'}[fname]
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


def arith_pass(L):
    """Binary + of two operands becomes tsql_add (string concatenation)."""
    i = 1
    while i < len(L) - 1:
        t = L[i]
        if op(t, '+') and _operand_end(L[i - 1]):
            a = i - 1
            b = i + 1
            r = raw('tsql_add(%s, %s)' % (render(L[a:i]), render(L[i + 1:b + 1])))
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
    'COUNT': T_INT, 'GETDATE': T_DT, 'GETUTCDATE': T_DT, 'DATEADD': T_DT, 'DATEDIFF': T_INT,
    'OBJECT_ID': T_INT, 'DB_ID': T_INT, 'SCOPE_IDENTITY': T_ID, 'FN_VARBINTOHEXSTR': T_NV,
    'CHAR': ('char', 1, None),
}
SOURCE_STOP = ('WHERE', 'GROUP', 'HAVING', 'ORDER', 'UNION', 'EXCEPT', 'INTERSECT', 'OPTION', 'FOR')
ALIAS_STOP = SOURCE_STOP + ('INNER', 'LEFT', 'RIGHT', 'FULL', 'OUTER', 'CROSS', 'JOIN', 'ON', 'WITH', 'SET',
                            'APPLY', 'SELECT', 'INSERT', 'UPDATE', 'DELETE', 'IF', 'END', 'ELSE')


def select_list(toks, i):
    """Items of the SELECT at toks[i]: (items, index after the list)."""
    j = i + 1
    if kw(at(toks, j), 'TOP'):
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
    return it, None


class Typer(object):
    def __init__(self, sess, ptypes):
        self.sess = sess
        self.ptypes = ptypes

    def select(self, toks, outer=()):
        """[(name, type)] of the first SELECT in toks (type None when unknown)."""
        i = 0
        while i < len(toks) and not kw(toks[i], 'SELECT'):
            if op(toks[i], '('):
                i = match_paren(toks, i)
            i += 1
        if i >= len(toks):
            return None
        items, j = select_list(toks, i)
        sources = []
        if kw(at(toks, j), 'FROM'):
            sources = self.sources(toks, j + 1, outer)
        scope = list(sources) + list(outer)
        res = []
        for it in items:
            if len(it) == 1 and op(it[0], '*'):
                for s in sources:
                    res.extend(s[2])
                continue
            expr, alias = split_alias(it)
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
            a = at(toks, j)
            alias = tname
            if a is not None and (a.k == 'qid' or a.k == 'id' and not kw(a, *ALIAS_STOP)):
                alias = nm(a).lower()
                j += 1
            res.append((alias, tname, cols))
        return res

    def expr(self, toks, scope):
        try:
            p = _ExprTyper(self, toks, scope)
            return p.expr()
        except Exception:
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
        return self.cmp()

    def cmp(self):
        t = self.mul()
        while True:
            p = self.peek()
            if op(p, '=', '<>', '!=', '<', '>', '<=', '>=', '!<', '!>'):
                self.i += 1
                self.mul()
                t = T_BIT
            else:
                return t

    def mul(self):
        t = self.unary()
        while op(self.peek(), '*', '/', '%'):
            o = self.peek().t
            self.i += 1
            t = arith(o, t, self.unary())
        return t

    def unary(self):
        t = self.primary()
        while kw(self.peek(), 'COLLATE'):
            self.i += 2
        return t

    def primary(self):
        t = self.peek()
        self.i += 1
        if t.k == 'num':
            s = t.t
            return T_INT if int(s) < 2 ** 31 else ('decimal', len(s), 0)
        if t.k == 'str':
            return ('nvarchar' if t.t[0] in 'Nn' else 'varchar', max(len(t.v), 1), None)
        if t.k == 'var':
            return self.ty.ptypes.get(t.t.lower())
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

        if fname == 'CAST':
            return parse_decl(type_text(inner[cast_as(inner) + 1:]))
        if fname in FUNC_TYPES:
            return FUNC_TYPES[fname]
        if fname == 'ISNULL':
            t = a(0)
            if t is None:
                t = a(1)
            return t
        if fname == 'REPLACE':
            t = a(0)
            if t is not None and t[0] in ('varchar', 'nvarchar', 'char', 'nchar'):
                return ('nvarchar' if t[0].startswith('n') else 'varchar', t[1], None)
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
    return a + b


def f_replace(s, find, repl):
    if s is None or find is None or repl is None:
        return None
    s, find, repl = _s(s), _s(find), _s(repl)
    if find == '':
        return s
    return re.compile(re.escape(find), re.I).sub(lambda m: repl, s)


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


# ---------------------------------------------------------------------------------------------
# CREATE TABLE and other DDL
# ---------------------------------------------------------------------------------------------

COL_CONSTRAINTS = ('NOT', 'NULL', 'PRIMARY', 'IDENTITY', 'DEFAULT')


def index_cols(toks):
    cols = []
    for part in split_commas(toks):
        part = [t for t in part if not kw(t, 'ASC', 'DESC')]
        if part:
            cols.append(qid(nm(part[0])))
    return cols


def column_def(d, ctx, table_pk):
    """One column of CREATE TABLE: (sql, name, is_identity)."""
    name = nm(d[0])
    i = 1
    typ = ''
    if i < len(d) and (d[i].k in ('id', 'qid')) and not kw(d[i], *COL_CONSTRAINTS):
        typ = nm(d[i])
        i += 1
        if op(at(d, i), '('):
            e = match_paren(d, i)
            typ += re.sub(r'(?i)\(\s*max\s*\)', '(-1)', type_text(d[i:e + 1]))
            i = e + 1
    t = parse_decl(typ)
    ident = False
    cons = []
    while i < len(d):
        t_ = d[i]
        if kw(t_, 'IDENTITY'):
            ident = True
            i += 1
            if op(at(d, i), '('):
                i = match_paren(d, i) + 1
        elif kw(t_, 'NOT') and kw(at(d, i + 1), 'NULL'):
            cons.append('NOT NULL')
            i += 2
        elif kw(t_, 'NULL'):
            i += 1
        elif kw(t_, 'PRIMARY'):
            i += 2
            table_pk.append([qid(name)])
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
        else:
            i += 1
    if ident:
        return '%s INTEGER PRIMARY KEY AUTOINCREMENT' % qid(name), name, True
    sql = qid(name) + (' ' + typ if typ else '')
    if t is not None and t[0] in CHAR_TYPES:
        sql += ' COLLATE NOCASE'
    if cons:
        sql += ' ' + ' '.join(cons)
    return sql, name, False


def table_constraint(d, ctx):
    """PRIMARY KEY (columns) of CREATE TABLE: (kind, column list)."""
    if kw(d[0], 'PRIMARY'):
        e = match_paren(d, 2)
        return 'PK', index_cols(d[3:e])
    return None, None


def create_table_sql(name, temp, defs, ctx):
    """SQLite statements for CREATE TABLE name (defs...)."""
    cols = []
    extra = []
    pk = []
    ident = None
    for d in defs:
        if kw(d[0], 'PRIMARY'):
            kind, r = table_constraint(d, ctx)
            if kind == 'PK':
                pk.append(r)
            continue
        sql, cname, is_ident = column_def(d, ctx, pk)
        if is_ident:
            ident = cname
        cols.append(sql)
    for p in pk:
        names = [x[1:-1].replace('""', '"').lower() for x in p]
        if ident and names == [ident.lower()]:
            continue
        extra.append('%s (%s)' % ('UNIQUE' if ident else 'PRIMARY KEY', ', '.join(p)))
    stmts = ['CREATE %sTABLE %s (%s)' % ('TEMP ' if temp else '', qid(name), ', '.join(cols + extra))]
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
]
TEMP_VIEW_NAMES = ('sysobjects', 'sys_databases')
CMD_SELECT, CMD_INSERT, CMD_DELETE, CMD_UPDATE = 0xC1, 0xC3, 0xC4, 0xC5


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
    def __init__(self, data, spid):
        self.data = data
        self.spid = spid
        self.conn = None
        self.db_name = None
        self.login_db = None
        self.trancount = 0
        self.tran_desc = 0
        self.scope_identity = None
        self.udf_error = None
        self.params = {}
        self.ptypes = {}
        self.ident_cache = {}
        self.cols_cache = {}

    # -- database ---------------------------------------------------------------------------
    def open(self, name, loading=False):
        path = db_file(self.data, name)
        if path is None and loading:
            path = os.path.join(self.data, name + '.db')
        if path is None:
            raise SqlError('Cannot open database "%s" requested by the login. The login failed.' % name, 4060, 11)
        conn = sqlite3.connect(path, timeout=60, isolation_level=None, check_same_thread=False)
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
        self.db_name = os.path.splitext(os.path.basename(path))[0]
        self.ident_cache = {}
        self.cols_cache = {}
        return old

    def use(self, name, resp):
        if db_file(self.data, name) is None:
            raise SqlError("Database '%s' does not exist. Make sure that the name is entered correctly." % name, 911)
        olddb = self.db_name
        old = self.open(name)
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
        f('tsql_dateadd', 3, f_dateadd, True)
        f('tsql_datediff', 3, f_datediff, True)
        f('tsql_cast', 2, lambda v, t: cast_value(v, t), True)
        f('tsql_convert', 2, lambda t, v: cast_value(v, t), True)
        f('tsql_replace', 3, f_replace, True)
        f('tsql_char', 1, f_char, True)
        f('tsql_varbintohexstr', 1, f_varbintohexstr, True)
        f('tsql_xmlvalue', 4, xml_value, True)
        f('tsql_scope_identity', 0, lambda: sess.scope_identity)
        f('tsql_object_id', 1, sess.object_id)
        f('tsql_objid', 1, lambda n: zlib.crc32(n.lower().encode('utf-8')) & 0x3fffffff | 1, True)
        f('tsql_db_id', 0, lambda: 5)
        c.create_collation('NOCASE', ci_collate)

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
        except BatchAbort:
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
        return i + 1

    def run_one(self, stmts, i, end, resp):
        st = stmts[i]
        try:
            if kw(st[0], 'IF'):
                b_end = self.stmt_end(stmts, i + 1, end)
                cond = self.eval_cond(st[1:])
                if cond:
                    self.run_range(stmts, i + 1, b_end, resp)
                return b_end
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
                ns.append('%s=%s' % (nm(part[-1]), part[0].v))
            ctx.nsmap = '\x1f'.join(ns)
            st = st[e + 1:]
            u = st[0].t.upper() if st[0].k == 'id' else ''
        if u == 'SELECT':
            return self.do_select(st, ctx, resp)
        if u in ('INSERT', 'UPDATE', 'DELETE'):
            return self.do_dml(st, ctx, resp, u)
        if u == 'TRUNCATE':
            parts, _ = name_parts(st, 2)
            self.execute('DELETE FROM %s' % render_name(parts))
            resp.done(0, None)
            return
        if u in ('CREATE', 'DROP'):
            self.do_ddl(st, ctx, resp, u)
            self.cols_cache = {}
            self.ident_cache = {}
            return
        if u == 'USE':
            return self.use(nm(st[1]), resp)
        if u == 'WAITFOR':
            return self.do_waitfor(st, ctx, resp)
        raise SqlError("Incorrect syntax near '%s'." % st[0].t, 102, 15)

    def do_waitfor(self, st, ctx, resp):
        """The Service Broker WAITFOR(RECEIVE ...) of SqlDependency: no change notification ever
        arrives, so RECEIVE gives no rows after its TIMEOUT."""
        if op(at(st, 1), '(') and kw(at(st, 2), 'RECEIVE'):
            e = match_paren(st, 1)
            ms = -1
            if op(at(st, e + 1), ',') and kw(at(st, e + 2), 'TIMEOUT'):
                ms = int(self.eval_expr(st[e + 3:], ctx) or 0)
            resp.wait_ms = ms if ms >= 0 else 60000
            names = ['message_type_name', 'conversation_handle', 'message_body']
            resp.rows(names, [('nvarchar', 256, None), ('uniqueidentifier', None, None), ('nvarchar', -1, None)], [])
            resp.done(CMD_SELECT, 0)
            return
        raise SqlError("Incorrect syntax near 'WAITFOR'.", 102, 15)

    def do_select(self, st, ctx, resp):
        si = 0
        while si < len(st) and not kw(st[si], 'SELECT'):
            if op(st[si], '('):
                si = match_paren(st, si)
            si += 1
        if si >= len(st):
            raise SqlError("Incorrect syntax near '%s'." % st[0].t, 102, 15)
        typer = Typer(self, self.ptypes)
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
        resp.done(CMD_SELECT, len(rows))

    def do_dml(self, st, ctx, resp, u):
        toks = list(st)
        cur = self.execute(translate(toks, ctx))
        n = cur.rowcount
        if u == 'INSERT':
            parts, _ = name_parts(toks, 2)
            if n > 0 and self.has_identity(nm(obj_parts(parts)[-1])):
                self.scope_identity = cur.lastrowid
        resp.done({'INSERT': CMD_INSERT, 'UPDATE': CMD_UPDATE, 'DELETE': CMD_DELETE}[u], n)

    def do_ddl(self, st, ctx, resp, u):
        v = st[1].t.upper() if st[1].k == 'id' else ''
        if u == 'CREATE' and v == 'TABLE':
            parts, j = name_parts(st, 2)
            name = nm(obj_parts(parts)[-1])
            e = match_paren(st, j)
            for sql in create_table_sql(name, name.startswith('#'), split_commas(st[j + 1:e]), ctx):
                self.execute(sql)
        elif u == 'DROP' and v == 'TABLE':
            for part in split_commas(st[2:]):
                parts, _ = name_parts(part, 0)
                name = nm(obj_parts(parts)[-1])
                self.execute('DROP TABLE %s%s' % ('temp.' if name.startswith('#') else '', qid(name)))
        else:
            log('ignored (not supported here): %s' % render(st)[:200])
        resp.done(0, None)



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
    if base in DATE_TYPES:
        return ('dt', 8, None)
    if base == 'uniqueidentifier':
        return ('guid', 16, None)
    if base in BIN_TYPES:
        if n is None or n <= 0 or n > 8000 or any(isinstance(v, (bytes, str)) and len(v) > n for v in vals):
            n = -1
        return ('bin', n, None)
    if n is None or n <= 0 or n > 4000 or \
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
    raise ValueError(k)


class Response(object):
    """The tokens of one reply; DONE tokens get their final status in finish()."""

    def __init__(self):
        self.items = []
        self.err = False
        self.wait_ms = 0

    def add(self, b):
        self.items.append(b)

    def done(self, cmd, count, error=False):
        self.items.append(('done', cmd, count, error))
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

PROC_IDS = {10: 'sp_executesql'}


def skip_all_headers(d):
    if len(d) >= 4:
        total = struct.unpack_from('<I', d, 0)[0]
        if 4 <= total <= len(d) and total < 1024:
            return total
    return 0


def read_typeinfo(d, pos):
    t = d[pos]
    pos += 1
    info = {'type': t}
    if t in (0x26, 0x68, 0x6F):
        info['maxlen'] = d[pos]
        pos += 1
    elif t in (0x6A, 0x6C):
        info['maxlen'], info['prec'], info['scale'] = d[pos], d[pos + 1], d[pos + 2]
        pos += 3
    elif t in (0xE7, 0xEF):
        info['maxlen'] = struct.unpack_from('<H', d, pos)[0]
        info['coll'] = d[pos + 2:pos + 7]
        pos += 7
    elif t in (0xA5, 0xAD):
        info['maxlen'] = struct.unpack_from('<H', d, pos)[0]
        pos += 2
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


def read_value(d, pos, info):
    """A parameter value as (python value, position)."""
    t = info['type']
    if t in (0x26, 0x68, 0x6F, 0x6A, 0x6C):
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
        if t == 0x6F:
            return conv_fixed(0x3D, b), pos
        return dec_value(b, info['scale']), pos
    if t in (0xE7, 0xEF, 0xA5, 0xAD):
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
        if t in (0xE7, 0xEF):
            return bytes(b).decode('utf-16-le'), pos
        return bytes(b), pos
    raise SqlError('Parameter type 0x%02X is not supported by this stand-in.' % t, 8016)


def conv_fixed(t, b):
    if t == 0x3D:
        days, ticks = struct.unpack('<iI', b)
        ms = int(round(ticks * 10 / 3.0))
        return BASE_DATE + datetime.timedelta(days=days, milliseconds=ms)
    raise SqlError('type 0x%02X' % t)


def param_type(info):
    t = info['type']
    if t == 0x26:
        n = info.get('maxlen')
        return ({1: 'tinyint', 2: 'smallint', 4: 'int', 8: 'bigint'}[n], None, None)
    if t == 0x68:
        return T_BIT
    if t in (0x6A, 0x6C):
        return ('decimal', info['prec'], info['scale'])
    if t == 0x6F:
        return T_DT
    if t in (0xE7, 0xEF):
        return ('nvarchar', -1 if info.get('maxlen') in (0xFFFF, None) or t != 0xE7 else info['maxlen'] // 2, None)
    if t in (0xA5, 0xAD):
        return ('varbinary', -1, None)
    return None


def sqlite_value(v):
    """A parameter value as stored in SQLite."""
    if isinstance(v, bool):
        return int(v)
    if isinstance(v, decimal.Decimal):
        return int(v) if v == v.to_integral_value() and abs(v) < 2 ** 63 else float(v)
    if isinstance(v, datetime.datetime):
        return fmt_dt(v)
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
        sess = Session(DATA_DIR, self.spid)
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
        if pname != 'sp_executesql':
            raise SqlError("Could not find stored procedure '%s'." % name, 2812)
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
        elif rtype == 7:
            while sess.trancount > 1:
                sess.trancount -= 1
            sess.commit(resp)
        elif rtype == 8:
            sess.rollback(resp)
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
    text = open(path, 'rb').read().decode('utf-8-sig')
    sess = Session(DATA_DIR, 0)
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
            sess.run_range(stmts, 0, len(stmts), resp)
        except BatchAbort:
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
