# A stand-in part for this machine only: a compact pure-Python AES-128 encryptor (ECB, PKCS7),
# used by the NAV Online Invoice service stand-in (navstub.py) to encrypt exchange tokens with a
# technical user's exchange key, the way the real service does. Python's standard library has no AES.

def _xtime(a):
    a <<= 1
    return (a ^ 0x11B) if a & 0x100 else a


def _mul(a, b):
    r = 0
    while b:
        if b & 1:
            r ^= a
        a = _xtime(a)
        b >>= 1
    return r


def _sbox():
    box = [0] * 256
    for x in range(256):
        # multiplicative inverse in GF(2^8) (0 -> 0), then the affine transform
        inv = 0
        if x:
            inv = next(y for y in range(1, 256) if _mul(x, y) == 1)
        s = inv
        for i in range(1, 5):
            s ^= ((inv << i) | (inv >> (8 - i))) & 0xFF
        box[x] = s ^ 0x63
    return box


SBOX = _sbox()
_RCON = [0x01, 0x02, 0x04, 0x08, 0x10, 0x20, 0x40, 0x80, 0x1B, 0x36]


def _round_keys(key):
    """The 11 round keys of AES-128, each 16 bytes (column-major, as the state)."""
    w = [list(key[i:i + 4]) for i in range(0, 16, 4)]
    for i in range(4, 44):
        t = list(w[i - 1])
        if i % 4 == 0:
            t = [SBOX[b] for b in t[1:] + t[:1]]
            t[0] ^= _RCON[i // 4 - 1]
        w.append([a ^ b for a, b in zip(w[i - 4], t)])
    return [sum(w[r * 4:r * 4 + 4], []) for r in range(11)]


def _encrypt_block(block, keys):
    s = [b ^ k for b, k in zip(block, keys[0])]
    for rnd in range(1, 11):
        s = [SBOX[b] for b in s]
        # ShiftRows: state byte (row r, column c) is s[4c + r]
        s = [s[((c + r) % 4) * 4 + r] for c in range(4) for r in range(4)]
        if rnd < 10:
            m = []
            for c in range(4):
                a0, a1, a2, a3 = s[4 * c:4 * c + 4]
                m += [_mul(a0, 2) ^ _mul(a1, 3) ^ a2 ^ a3,
                      a0 ^ _mul(a1, 2) ^ _mul(a2, 3) ^ a3,
                      a0 ^ a1 ^ _mul(a2, 2) ^ _mul(a3, 3),
                      _mul(a0, 3) ^ a1 ^ a2 ^ _mul(a3, 2)]
            s = m
        s = [b ^ k for b, k in zip(s, keys[rnd])]
    return bytes(s)


def encrypt_ecb_pkcs7(key, data):
    """AES-128-ECB with PKCS7 padding; key: 16 bytes."""
    if len(key) != 16:
        raise ValueError("AES-128 key must be 16 bytes")
    keys = _round_keys(bytes(key))
    pad = 16 - len(data) % 16
    data = bytes(data) + bytes([pad]) * pad
    return b"".join(_encrypt_block(data[i:i + 16], keys) for i in range(0, len(data), 16))
