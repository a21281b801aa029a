# Stand-in for the NAV Online Invoice service (Online Számla, API 3.0), for this machine only.
# OnlineSzamla posts its XML requests here instead of the tax authority's hosts.
# It listens on 127.0.0.1 only and does the service's work on what it is sent: checks the
# technical users of users.json (login, SHA-512 password hash, SHA3-512 request signature), hands
# out exchange tokens encrypted with the user's exchange key (AES-128-ECB, valid 300 s, used once),
# keeps the invoices of manageInvoice under new transaction ids and answers queryTransactionStatus,
# queryInvoiceData, queryInvoiceDigest and queryTaxpayer (taxpayers.json plus the parties of the
# invoices it received) from them. State lives in memory.
#
#   python3 stubs/nav/navstub.py [port] [--page-size N]
#   base URL: http://127.0.0.1:8081/invoiceService/v3/     readiness: GET / -> 200
#
# Python 3 standard library, and the `cryptography` package (Debian: python3-cryptography) for AES.

import argparse
import base64
import binascii
import datetime
import gzip
import hashlib
import json
import math
import os
import re
import secrets
import string
import sys
import threading
import uuid
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

from cryptography.hazmat.primitives import padding
from cryptography.hazmat.primitives.ciphers import Cipher, algorithms, modes

API = "http://schemas.nav.gov.hu/OSA/3.0/api"
COMMON = "http://schemas.nav.gov.hu/NTCA/1.0/common"
BASE = "http://schemas.nav.gov.hu/OSA/3.0/base"
DATA = "http://schemas.nav.gov.hu/OSA/3.0/data"
ET.register_namespace("api", API)
ET.register_namespace("base", BASE)
ET.register_namespace("data", DATA)

PATH_PREFIX = "/invoiceService/v3/"
TOKEN_VALIDITY = 300
MAX_OPERATIONS = 100
PAYMENT_METHODS = ("TRANSFER", "CASH", "CARD", "VOUCHER", "OTHER")
OPERATIONS = ("CREATE", "MODIFY", "STORNO")
HERE = os.path.dirname(os.path.abspath(__file__))


def a(tag):
    return "{%s}%s" % (API, tag)


def c(tag):
    return "{%s}%s" % (COMMON, tag)


def b(tag):
    return "{%s}%s" % (BASE, tag)


def d(tag):
    return "{%s}%s" % (DATA, tag)


class NavError(Exception):
    """An error the service answers as GeneralErrorResponse."""

    def __init__(self, code, message, http=400):
        super().__init__(message)
        self.code, self.message, self.http = code, message, http


# ---------------------------------------------------------------- helpers

def utcnow():
    return datetime.datetime.now(datetime.timezone.utc)


def timestamp(t):
    """xs:dateTime as the service writes it: UTC with milliseconds and Z."""
    return t.strftime("%Y-%m-%dT%H:%M:%S.") + "%03dZ" % (t.microsecond // 1000)


_TS = re.compile(r"^(\d{4})-(\d{2})-(\d{2})T(\d{2}):(\d{2}):(\d{2})(\.\d+)?(Z|[+-]\d{2}:\d{2})?$")


def parse_timestamp(text):
    m = _TS.match(text or "")
    if not m:
        raise NavError("INVALID_REQUEST", "Hibás időbélyeg a fejlécben: %s" % text)
    y, mo, dd, h, mi, s = (int(x) for x in m.groups()[:6])
    t = datetime.datetime(y, mo, dd, h, mi, s, tzinfo=datetime.timezone.utc)
    z = m.group(8)
    if z and z != "Z":
        sign = 1 if z[0] == "+" else -1
        t -= sign * datetime.timedelta(hours=int(z[1:3]), minutes=int(z[4:6]))
    return t


def sha512_upper(text):
    return hashlib.sha512(text.encode("cp1250", "replace")).hexdigest().upper()


def sha3_512_upper(text):
    # The client hashes the ASCII bytes of the text (non-ASCII characters become '?').
    return hashlib.sha3_512(text.encode("ascii", "replace")).hexdigest().upper()


def txt(el, path):
    """Stripped text of the element at path under el, or None."""
    if el is None:
        return None
    x = el.find(path)
    if x is None or x.text is None:
        return None
    return x.text.strip()


def sub(parent, tag, text=None):
    el = ET.SubElement(parent, tag)
    if text is not None:
        el.text = str(text)
    return el


def opt(parent, tag, text):
    if text is not None and text != "":
        sub(parent, tag, text)


def random_id(n):
    abc = string.ascii_uppercase + string.digits
    return "".join(secrets.choice(abc) for _ in range(n))


# ---------------------------------------------------------------- data files and state

class State:
    def __init__(self, users_file, taxpayers_file, page_size):
        with open(users_file, encoding="utf-8") as f:
            users = json.load(f)
        self.users = {}
        for u in users:
            if len(u["exchangeKey"].encode("utf-8")) != 16:
                raise SystemExit("users.json: exchangeKey of %s is not 16 bytes (AES-128)" % u["login"])
            if not re.fullmatch(r"\d{8}", u["taxNumber"]):
                raise SystemExit("users.json: taxNumber of %s is not 8 digits" % u["login"])
            self.users[u["login"]] = u
        with open(taxpayers_file, encoding="utf-8") as f:
            self.taxpayers = json.load(f)
        self.page_size = page_size
        self.lock = threading.Lock()
        self.tokens = {}        # token -> {"login", "to", "used"}
        self.transactions = {}  # transactionId -> {"taxNumber", "login", "insdate", "invoices": [..]}

    def accepted(self):
        """Every invoice (each batch invoice on its own) the service accepted, in arrival order."""
        for tr_id, tr in self.transactions.items():
            for inv in tr["invoices"]:
                if inv["status"] == "DONE":
                    for part in inv["parts"]:
                        yield tr_id, tr, inv, part


# ---------------------------------------------------------------- invoice data

def address(el):
    """The children of base:detailedAddress / base:simpleAddress as (kind, [(name, text)])."""
    if el is None:
        return None
    for kind in ("detailedAddress", "simpleAddress"):
        x = el.find(b(kind))
        if x is not None:
            return kind, [(ch.tag.split("}")[1], (ch.text or "").strip()) for ch in x]
    return None


def tax_number(el):
    if el is None:
        return None
    tid = txt(el, b("taxpayerId"))
    if tid is None:
        return None
    return {"taxpayerId": tid, "vatCode": txt(el, b("vatCode")), "countyCode": txt(el, b("countyCode"))}


def read_invoice(xml_bytes):
    """Reads the data the service works with out of one InvoiceData document. Raises ValueError
    with the reason when the document can't be read as an invoice."""
    try:
        root = ET.fromstring(xml_bytes)
    except ET.ParseError as e:
        raise ValueError("A számla adat nem XML: %s" % e)
    if root.tag != d("InvoiceData"):
        raise ValueError("A számla adat gyökéreleme nem data:InvoiceData hanem %s" % root.tag)
    number = txt(root, d("invoiceNumber"))
    issue = txt(root, d("invoiceIssueDate"))
    main = root.find(d("invoiceMain"))
    if not number or not issue or main is None:
        raise ValueError("Hiányzó invoiceNumber, invoiceIssueDate vagy invoiceMain elem")
    if not re.fullmatch(r"\d{4}-\d{2}-\d{2}", issue):
        raise ValueError("Hibás invoiceIssueDate: %s" % issue)
    invoices = []
    if main.find(d("invoice")) is not None:
        invoices.append((None, main.find(d("invoice"))))
    for bi in main.findall(d("batchInvoice")):
        invoices.append((int(txt(bi, d("batchIndex")) or 0), bi.find(d("invoice"))))
    if not invoices or any(inv is None for _, inv in invoices):
        raise ValueError("Az invoiceMain nem tartalmaz számlát")
    parts = []
    for batch_index, inv in invoices:
        head = inv.find(d("invoiceHead"))
        sup = head.find(d("supplierInfo")) if head is not None else None
        cus = head.find(d("customerInfo")) if head is not None else None
        det = head.find(d("invoiceDetail")) if head is not None else None
        sup_tax = tax_number(sup.find(d("supplierTaxNumber")) if sup is not None else None)
        if sup_tax is None:
            raise ValueError("Hiányzó supplierTaxNumber")
        cus_tax = None
        cus_group = None
        if cus is not None:
            ctn = cus.find(d("customerVatData") + "/" + d("customerTaxNumber"))
            cus_tax = tax_number(ctn)
            if ctn is not None:
                cus_group = tax_number(ctn.find(d("groupMemberTaxNumber")))
        ref = inv.find(d("invoiceReference"))
        summ = inv.find(d("invoiceSummary") + "/" + d("summaryNormal"))
        parts.append({
            "batchIndex": batch_index,
            "supplierTaxNumber": sup_tax,
            "supplierName": txt(sup, d("supplierName")),
            "supplierAddress": address(sup.find(d("supplierAddress"))),
            "customerVatStatus": txt(cus, d("customerVatStatus")),
            "customerTaxNumber": cus_tax,
            "customerGroupMemberTaxNumber": cus_group,
            "customerName": txt(cus, d("customerName")),
            "customerAddress": address(cus.find(d("customerAddress")) if cus is not None else None),
            "invoiceCategory": txt(det, d("invoiceCategory")),
            "invoiceDeliveryDate": txt(det, d("invoiceDeliveryDate")),
            "currency": txt(det, d("currencyCode")),
            "paymentMethod": txt(det, d("paymentMethod")),
            "paymentDate": txt(det, d("paymentDate")),
            "invoiceAppearance": txt(det, d("invoiceAppearance")),
            "originalInvoiceNumber": txt(ref, d("originalInvoiceNumber")),
            "modifyWithoutMaster": txt(ref, d("modifyWithoutMaster")),
            "modificationIndex": txt(ref, d("modificationIndex")),
            "invoiceNetAmount": txt(summ, d("invoiceNetAmount")),
            "invoiceNetAmountHUF": txt(summ, d("invoiceNetAmountHUF")),
            "invoiceVatAmount": txt(summ, d("invoiceVatAmount")),
            "invoiceVatAmountHUF": txt(summ, d("invoiceVatAmountHUF")),
        })
    return number, issue, parts


def process_invoice(state, tax_no, operation, data_b64, compressed):
    """Decides one invoice of a manageInvoice request. Returns the kept record."""
    rec = {"operation": operation, "data": data_b64, "compressed": compressed, "status": "DONE",
           "technical": [], "business": [], "invoiceNumber": None, "issueDate": None, "parts": []}
    try:
        raw = base64.b64decode(data_b64, validate=True)
        if compressed:
            raw = gzip.decompress(raw)
        number, issue, parts = read_invoice(raw)
    except (binascii.Error, ValueError, OSError, EOFError) as e:
        rec["status"] = "ABORTED"
        rec["technical"].append(("ERROR", "SCHEMA_VIOLATION", str(e) if isinstance(e, ValueError)
                                 else "A számla adat nem olvasható: %s" % e))
        return rec
    rec["invoiceNumber"], rec["issueDate"], rec["parts"] = number, issue, parts
    for part in parts:
        pm = part["paymentMethod"]
        if pm is not None and pm not in PAYMENT_METHODS:
            rec["technical"].append(("ERROR", "SCHEMA_VIOLATION",
                                     "Ismeretlen paymentMethod érték: %s" % pm))
        if operation in ("MODIFY", "STORNO") and part["originalInvoiceNumber"] is None:
            rec["business"].append(("ERROR", "INVOICE_REFERENCE_EXPECTED",
                                    "Módosító vagy stornó számlán kötelező az invoiceReference", None))
    supplier = parts[0]["supplierTaxNumber"]["taxpayerId"]
    for _, _, inv, part in state.accepted():
        if inv["invoiceNumber"] == number and part["supplierTaxNumber"]["taxpayerId"] == supplier:
            rec["business"].append(("ERROR", "INVOICE_NUMBER_NOT_UNIQUE",
                                    "A számlaszám már szerepel a rendszerben: %s" % number, None))
            break
    if operation in ("MODIFY", "STORNO"):
        for part in parts:
            orig = part["originalInvoiceNumber"]
            if orig is None:
                continue
            found = any(i["invoiceNumber"] == orig and p["supplierTaxNumber"]["taxpayerId"] == supplier
                        for _, _, i, p in state.accepted())
            without_master = part["modifyWithoutMaster"] == "true"
            if found == without_master:
                # The service accepts it and warns that the flag does not fit its data.
                rec["business"].append(("WARN", "MODIFY_WITHOUT_MASTER_MISMATCH",
                                        "Az eredeti számla %s a rendszerben, modifyWithoutMaster=%s"
                                        % ("megtalálható" if found else "nem található",
                                           part["modifyWithoutMaster"]), orig))
    if rec["technical"] or any(m[0] == "ERROR" for m in rec["business"]):
        rec["status"] = "ABORTED"
    return rec


# ---------------------------------------------------------------- requests

def check_user(state, root, extra=""):
    """Authenticates the request's header/user; returns (header values, user)."""
    header = root.find(c("header"))
    user = root.find(c("user"))
    request_id = txt(header, c("requestId"))
    ts = txt(header, c("timestamp"))
    if header is None or user is None or not request_id or not ts:
        raise NavError("INVALID_REQUEST", "Hiányzó header vagy user elem")
    login = txt(user, c("login"))
    pw = user.find(c("passwordHash"))
    tax_no = txt(user, c("taxNumber"))
    sig = user.find(c("requestSignature"))
    if not login or pw is None or sig is None or not tax_no:
        raise NavError("INVALID_REQUEST", "Hiányzó user adat")
    u = state.users.get(login)
    if (u is None or pw.get("cryptoType") != "SHA-512"
            or (pw.text or "").strip().upper() != sha512_upper(u["password"])):
        raise NavError("INVALID_SECURITY_USER", "Helytelen authentikációs adatok!")
    if tax_no != u["taxNumber"]:
        raise NavError("INVALID_USER_RELATION",
                       "A technikai felhasználó nem jogosult a(z) %s adószámú adózó nevében eljárni" % tax_no)
    t = parse_timestamp(ts)
    expected = sha3_512_upper(request_id + t.strftime("%Y%m%d%H%M%S") + u["signingKey"] + extra)
    if sig.get("cryptoType") != "SHA3-512" or (sig.text or "").strip().upper() != expected:
        raise NavError("INVALID_REQUEST_SIGNATURE", "Helytelen kérés aláírás!")
    return request_id, u


def response(name, request_id, req_root):
    root = ET.Element(a(name))
    h = sub(root, c("header"))
    sub(h, c("requestId"), request_id or "")
    sub(h, c("timestamp"), timestamp(utcnow()))
    sub(h, c("requestVersion"), "3.0")
    sub(h, c("headerVersion"), "1.0")
    r = sub(root, c("result"))
    sub(r, c("funcCode"), "OK")
    # The service answers with the software block of the request.
    sw = req_root.find(a("software")) if req_root is not None else None
    if sw is not None:
        out = sub(root, a("software"))
        for ch in sw:
            sub(out, ch.tag, (ch.text or "").strip())
    return root


def op_token_exchange(state, root):
    request_id, u = check_user(state, root)
    token = str(uuid.uuid4()) + random_id(12)
    now = utcnow()
    to = now + datetime.timedelta(seconds=TOKEN_VALIDITY)
    state.tokens[token] = {"login": u["login"], "to": to, "used": False}
    padder = padding.PKCS7(128).padder()
    encryptor = Cipher(algorithms.AES(u["exchangeKey"].encode("utf-8")), modes.ECB()).encryptor()
    enc = encryptor.update(padder.update(token.encode("utf-8")) + padder.finalize()) + encryptor.finalize()
    res = response("TokenExchangeResponse", request_id, root)
    sub(res, a("encodedExchangeToken"), base64.b64encode(enc).decode("ascii"))
    sub(res, a("tokenValidityFrom"), timestamp(now))
    sub(res, a("tokenValidityTo"), timestamp(to))
    return res


def op_manage_invoice(state, root):
    ops_el = root.find(a("invoiceOperations"))
    token = txt(root, a("exchangeToken"))
    if ops_el is None or not token:
        raise NavError("INVALID_REQUEST", "Hiányzó exchangeToken vagy invoiceOperations elem")
    compressed = txt(ops_el, a("compressedContent")) == "true"
    ops = []
    for op in ops_el.findall(a("invoiceOperation")):
        index, operation, data = txt(op, a("index")), txt(op, a("invoiceOperation")), txt(op, a("invoiceData"))
        if not index or not index.isdigit() or operation not in OPERATIONS or not data:
            raise NavError("INVALID_REQUEST", "Hibás invoiceOperation elem (index %s)" % index)
        ops.append((int(index), operation, data))
    ops.sort(key=lambda x: x[0])
    if not ops or len(ops) > MAX_OPERATIONS or [o[0] for o in ops] != list(range(1, len(ops) + 1)):
        raise NavError("INVALID_REQUEST", "Az invoiceOperation indexeknek 1-től folyamatosnak kell lenniük (legfeljebb %d)"
                       % MAX_OPERATIONS)
    # Partial authentication of manageInvoice: the per-invoice hashes follow the signing key.
    extra = "".join(sha3_512_upper(operation + data) for _, operation, data in ops)
    request_id, u = check_user(state, root, extra)
    t = state.tokens.get(token)
    if t is None or t["login"] != u["login"] or t["used"] or t["to"] < utcnow():
        raise NavError("INVALID_EXCHANGE_TOKEN", "Érvénytelen vagy lejárt exchange token!")
    t["used"] = True
    tr_id = random_id(16)
    while tr_id in state.transactions:
        tr_id = random_id(16)
    tr = {"taxNumber": u["taxNumber"], "login": u["login"], "insdate": timestamp(utcnow()), "invoices": []}
    state.transactions[tr_id] = tr
    for index, operation, data in ops:
        rec = process_invoice(state, u["taxNumber"], operation, data, compressed)
        rec["index"] = index
        tr["invoices"].append(rec)
    res = response("ManageInvoiceResponse", request_id, root)
    sub(res, a("transactionId"), tr_id)
    return res


def op_query_transaction_status(state, root):
    request_id, u = check_user(state, root)
    tr_id = txt(root, a("transactionId"))
    if not tr_id:
        raise NavError("INVALID_REQUEST", "Hiányzó transactionId")
    tr = state.transactions.get(tr_id)
    if tr is None or tr["taxNumber"] != u["taxNumber"]:
        raise NavError("INVALID_REQUEST", "Ismeretlen tranzakció azonosító: %s" % tr_id)
    original = txt(root, a("returnOriginalRequest")) == "true"
    res = response("QueryTransactionStatusResponse", request_id, root)
    prs = sub(res, a("processingResults"))
    for inv in tr["invoices"]:
        pr = sub(prs, a("processingResult"))
        sub(pr, a("index"), inv["index"])
        sub(pr, a("invoiceStatus"), inv["status"])
        for code, err, msg in inv["technical"]:
            tv = sub(pr, a("technicalValidationMessages"))
            sub(tv, c("validationResultCode"), code)
            sub(tv, c("validationErrorCode"), err)
            sub(tv, c("message"), msg)
        for code, err, msg, orig in inv["business"]:
            bv = sub(pr, a("businessValidationMessages"))
            sub(bv, a("validationResultCode"), code)
            sub(bv, a("validationErrorCode"), err)
            sub(bv, a("message"), msg)
            if orig is not None:
                p = sub(bv, a("pointer"))
                sub(p, a("originalInvoiceNumber"), orig)
        sub(pr, a("compressedContentIndicator"), "true" if inv["compressed"] else "false")
        if original:
            sub(pr, a("originalRequest"), inv["data"])
    sub(prs, a("originalRequestVersion"), "3.0")
    return res


def direction_match(direction, part, tax_no):
    if direction == "OUTBOUND":
        return part["supplierTaxNumber"]["taxpayerId"] == tax_no
    for key in ("customerTaxNumber", "customerGroupMemberTaxNumber"):
        if part[key] is not None and part[key]["taxpayerId"] == tax_no:
            return True
    return False


def direction_of(root):
    direction = txt(root, a("invoiceDirection"))
    if direction not in ("OUTBOUND", "INBOUND"):
        raise NavError("INVALID_REQUEST", "Hibás invoiceDirection: %s" % direction)
    return direction


def op_query_invoice_data(state, root):
    request_id, u = check_user(state, root)
    q = root.find(a("invoiceNumberQuery"))
    number = txt(q, a("invoiceNumber"))
    if q is None or not number:
        raise NavError("INVALID_REQUEST", "Hiányzó invoiceNumberQuery/invoiceNumber")
    direction = direction_of(q)
    batch = txt(q, a("batchIndex"))
    res = response("QueryInvoiceDataResponse", request_id, root)
    hit = None
    for tr_id, tr, inv, part in state.accepted():
        if (inv["invoiceNumber"] == number and direction_match(direction, part, u["taxNumber"])
                and (batch is None or str(part["batchIndex"]) == batch)):
            hit = (tr_id, tr, inv, part)   # the latest accepted one wins
    if hit is not None:
        tr_id, tr, inv, part = hit
        r = sub(res, a("invoiceDataResult"))
        sub(r, a("invoiceData"), inv["data"])
        ad = sub(r, a("auditData"))
        sub(ad, a("insdate"), tr["insdate"])
        sub(ad, a("insCusUser"), tr["login"])
        sub(ad, a("source"), "XML")
        sub(ad, a("transactionId"), tr_id)
        sub(ad, a("index"), inv["index"])
        opt(ad, a("batchIndex"), part["batchIndex"] if batch is not None else None)
        sub(ad, a("originalRequestVersion"), "3.0")
        sub(r, a("compressedContentIndicator"), "true" if inv["compressed"] else "false")
    return res


def op_query_invoice_digest(state, root):
    request_id, u = check_user(state, root)
    page = txt(root, a("page"))
    direction = direction_of(root)
    date_el = root.find("/".join([a("invoiceQueryParams"), a("mandatoryQueryParams"), a("invoiceIssueDate")]))
    date_from, date_to = txt(date_el, a("dateFrom")), txt(date_el, a("dateTo"))
    if not page or not page.isdigit() or int(page) < 1 or not date_from or not date_to:
        raise NavError("INVALID_REQUEST", "Hiányzó vagy hibás page / mandatoryQueryParams/invoiceIssueDate")
    page = int(page)
    hits = [(tr_id, tr, inv, part) for tr_id, tr, inv, part in state.accepted()
            if date_from <= inv["issueDate"] <= date_to and direction_match(direction, part, u["taxNumber"])]
    hits.sort(key=lambda h: (h[1]["insdate"], h[2]["index"], h[3]["batchIndex"] or 0))
    res = response("QueryInvoiceDigestResponse", request_id, root)
    r = sub(res, a("invoiceDigestResult"))
    sub(r, a("currentPage"), page)
    sub(r, a("availablePage"), math.ceil(len(hits) / state.page_size))
    for tr_id, tr, inv, part in hits[(page - 1) * state.page_size:page * state.page_size]:
        g = sub(r, a("invoiceDigest"))
        sub(g, a("invoiceNumber"), inv["invoiceNumber"])
        opt(g, a("batchIndex"), part["batchIndex"])
        sub(g, a("invoiceOperation"), inv["operation"])
        sub(g, a("invoiceCategory"), part["invoiceCategory"] or "NORMAL")
        sub(g, a("invoiceIssueDate"), inv["issueDate"])
        sub(g, a("supplierTaxNumber"), part["supplierTaxNumber"]["taxpayerId"])
        sub(g, a("supplierName"), part["supplierName"] or "")
        opt(g, a("customerTaxNumber"), part["customerTaxNumber"] and part["customerTaxNumber"]["taxpayerId"])
        opt(g, a("customerGroupMemberTaxNumber"),
            part["customerGroupMemberTaxNumber"] and part["customerGroupMemberTaxNumber"]["taxpayerId"])
        opt(g, a("customerName"), part["customerName"])
        opt(g, a("paymentMethod"), part["paymentMethod"])
        opt(g, a("paymentDate"), part["paymentDate"])
        opt(g, a("invoiceAppearance"), part["invoiceAppearance"])
        sub(g, a("source"), "XML")
        opt(g, a("invoiceDeliveryDate"), part["invoiceDeliveryDate"])
        opt(g, a("currency"), part["currency"])
        for key in ("invoiceNetAmount", "invoiceNetAmountHUF", "invoiceVatAmount", "invoiceVatAmountHUF"):
            opt(g, a(key), part[key])
        sub(g, a("transactionId"), tr_id)
        sub(g, a("index"), inv["index"])
        opt(g, a("originalInvoiceNumber"), part["originalInvoiceNumber"])
        opt(g, a("modificationIndex"), part["modificationIndex"])
        sub(g, a("insDate"), tr["insdate"])
        sub(g, a("completenessIndicator"), "false")
    return res


def taxpayer_from_invoices(state, tax_no):
    """The latest name, tax number parts and detailed address an accepted invoice gives for tax_no."""
    found = None
    for _, _, _, part in state.accepted():
        for who in ("supplier", "customer"):
            tn = part[who + "TaxNumber"]
            if tn is not None and tn["taxpayerId"] == tax_no and part[who + "Name"]:
                addr = part[who + "Address"]
                found = {"name": part[who + "Name"], "vatCode": tn["vatCode"], "countyCode": tn["countyCode"],
                         "incorporation": "ORGANIZATION", "valid": True,
                         "address": dict(addr[1]) if addr and addr[0] == "detailedAddress" else None}
    return found


ADDRESS_ORDER = ("countryCode", "region", "postalCode", "city", "streetName", "publicPlaceCategory",
                 "number", "building", "staircase", "floor", "door", "lotNumber")


def op_query_taxpayer(state, root):
    request_id, u = check_user(state, root)
    tax_no = txt(root, a("taxNumber"))
    if not tax_no or not re.fullmatch(r"\d{8}", tax_no):
        raise NavError("INVALID_REQUEST", "A taxNumber 8 számjegy: %s" % tax_no)
    tp = state.taxpayers.get(tax_no) or taxpayer_from_invoices(state, tax_no)
    res = response("QueryTaxpayerResponse", request_id, root)
    if tp is None:
        sub(res, a("taxpayerValidity"), "false")
        return res
    sub(res, a("infoDate"), tp.get("infoDate") or timestamp(utcnow()))
    sub(res, a("taxpayerValidity"), "true" if tp.get("valid", True) else "false")
    if not tp.get("valid", True):
        return res
    td = sub(res, a("taxpayerData"))
    sub(td, a("taxpayerName"), tp["name"])
    opt(td, a("taxpayerShortName"), tp.get("shortName"))
    tn = sub(td, a("taxNumberDetail"))
    sub(tn, b("taxpayerId"), tax_no)
    opt(tn, b("vatCode"), tp.get("vatCode"))
    opt(tn, b("countyCode"), tp.get("countyCode"))
    sub(td, a("incorporation"), tp.get("incorporation") or "ORGANIZATION")
    addr = tp.get("address")
    if addr:
        al = sub(td, a("taxpayerAddressList"))
        item = sub(al, a("taxpayerAddressItem"))
        sub(item, a("taxpayerAddressType"), "HQ")
        ta = sub(item, a("taxpayerAddress"))
        for key in ADDRESS_ORDER:
            opt(ta, b(key), addr.get(key))
    return res


OPERATIONS_BY_PATH = {
    "tokenExchange": ("TokenExchangeRequest", op_token_exchange),
    "manageInvoice": ("ManageInvoiceRequest", op_manage_invoice),
    "queryTransactionStatus": ("QueryTransactionStatusRequest", op_query_transaction_status),
    "queryInvoiceData": ("QueryInvoiceDataRequest", op_query_invoice_data),
    "queryTaxpayer": ("QueryTaxpayerRequest", op_query_taxpayer),
    "queryInvoiceDigest": ("QueryInvoiceDigestRequest", op_query_invoice_digest),
}


def to_bytes(root, default_ns):
    body = ET.tostring(root, encoding="unicode", default_namespace=default_ns)
    return ('<?xml version="1.0" encoding="UTF-8" standalone="yes"?>' + body).encode("utf-8")


def error_response(err, req_root):
    request_id = txt(req_root, c("header") + "/" + c("requestId")) if req_root is not None else None
    res = response("GeneralErrorResponse", request_id, req_root)
    r = res.find(c("result"))
    r.find(c("funcCode")).text = "ERROR"
    sub(r, c("errorCode"), err.code)
    sub(r, c("message"), err.message)
    return res


def exception_response(message):
    res = ET.Element(c("GeneralExceptionResponse"))
    sub(res, c("funcCode"), "ERROR")
    sub(res, c("errorCode"), "OPERATION_FAILED")
    sub(res, c("message"), message)
    return res


# ---------------------------------------------------------------- HTTP

class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "NavStandIn/1.0"
    state = None

    def send(self, code, body, ctype="application/xml;charset=UTF-8"):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        # One request per connection: Mono's runtime can abort at exit while it still watches an
        # idle keep-alive socket.
        self.send_header("Connection", "close")
        self.close_connection = True
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        if self.path == "/":
            self.send(200, b"NAV Online Invoice stand-in (API 3.0) ready\n", "text/plain;charset=UTF-8")
        else:
            self.send(404, b"Not found\n", "text/plain;charset=UTF-8")

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        data = self.rfile.read(length)
        if not self.path.startswith(PATH_PREFIX) or self.path[len(PATH_PREFIX):] not in OPERATIONS_BY_PATH:
            self.send(404, b"Not found\n", "text/plain;charset=UTF-8")
            return
        root_name, handler = OPERATIONS_BY_PATH[self.path[len(PATH_PREFIX):]]
        req_root = None
        outcome = "OK"
        try:
            try:
                req_root = ET.fromstring(data)
            except ET.ParseError as e:
                raise NavError("INVALID_REQUEST", "A kérés nem XML: %s" % e)
            if req_root.tag != a(root_name):
                raise NavError("INVALID_REQUEST", "A kérés gyökéreleme nem api:%s" % root_name)
            with self.state.lock:
                res = handler(self.state, req_root)
            code, body = 200, to_bytes(res, COMMON)
        except NavError as e:
            outcome = e.code
            code, body = e.http, to_bytes(error_response(e, req_root), COMMON)
        except Exception as e:  # a fault of the stand-in itself, answered as the service does
            outcome = "OPERATION_FAILED %r" % e
            code, body = 500, to_bytes(exception_response("Belső hiba: %s" % e), COMMON)
        self.send(code, body)
        sys.stderr.write("%s %s -> %d %s\n" % (timestamp(utcnow()), self.path, code, outcome))
        sys.stderr.flush()

    def log_message(self, fmt, *args):
        pass


def main():
    p = argparse.ArgumentParser(description="NAV Online Invoice service (API 3.0) stand-in")
    p.add_argument("port", nargs="?", type=int, default=8081)
    p.add_argument("--page-size", type=int, default=100, help="invoiceDigest entries per page")
    args = p.parse_args()
    Handler.state = State(os.path.join(HERE, "users.json"), os.path.join(HERE, "taxpayers.json"), max(1, args.page_size))
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.daemon_threads = True
    print("NAV stand-in ready: http://127.0.0.1:%d%s" % (args.port, PATH_PREFIX), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
