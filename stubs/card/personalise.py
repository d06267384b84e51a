#!/usr/bin/python3
# Stand-in for the card's personalisation: fills a SoftHSM2 token with what an a.sign card holds and the
# project's code reads, and lists the card in /var/lib/asign-card/cards.conf for the stand-in PKCS#11 module
# (asignp11.c). Called by setup.sh as: personalise.py <card number 1|2> <SoftHSM token label> <user PIN>
#  - SK.CH.SIG / PK.CH.SIG: EC P-256 key pair made on the token (the code signs with CKM_ECDSA),
#    SK.CH.EKEY / PK.CH.EKEY: RSA 2048 key pair (signs with CKM_RSA_PKCS, decrypts); private keys usable
#    without login (CKA_PRIVATE false: the vendor module asks for the PIN itself, the code never logs in);
#  - C.CH.SIG / C.CH.EKEY: certificates for the holder, issued by two CAs made here on first use
#    (CN a-sign-Premium-Sig-05 / a-sign-Premium-Enc-05, the issuer names the code looks for);
#  - PERSONENBINDUNG: the holder's identity link in the ASN.1 form Personenbindung.cs parses, and INFOBOX
#    ("AIK", version 1, entries tag/modifier/length/data as InfoboxParser.cs reads) holding it as tag 1;
#  - the chip id (content of EF 2F02, read by vicc.py) in /var/lib/asign-card/card<N>.chipid.
import base64
import datetime
import os
import sys

import PyKCS11
from cryptography import x509
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import ec, rsa
from cryptography.hazmat.primitives.asymmetric.utils import decode_dss_signature
from cryptography.x509.oid import NameOID

CARD_DIR = "/var/lib/asign-card"
SOFTHSM_LIB = "/usr/lib/softhsm/libsofthsm2.so"
MODEL = "ACOS-ID v4.1"
HOLDERS = {1: ("Max", "Mustermann", "1970-01-01"), 2: ("Erika", "Musterfrau", "1980-02-02")}
P256 = bytes.fromhex("06082A8648CE3D030107")


def tlv(tag, content):
    n = len(content)
    if n < 0x80:
        head = bytes([n])
    elif n < 0x100:
        head = bytes([0x81, n])
    else:
        head = bytes([0x82, n >> 8, n & 0xFF])
    return bytes([tag]) + head + content


def utf8(s):
    return tlv(0x0C, s.encode("utf-8"))


def ca(name):
    """The CA key and certificate for one issuer name, made on first use and kept in CARD_DIR/ca."""
    key_path, cert_path = f"{CARD_DIR}/ca/{name}.key", f"{CARD_DIR}/ca/{name}.pem"
    if os.path.exists(cert_path):
        with open(key_path, "rb") as f:
            key = serialization.load_pem_private_key(f.read(), None)
        with open(cert_path, "rb") as f:
            return key, x509.load_pem_x509_certificate(f.read())
    os.makedirs(f"{CARD_DIR}/ca", exist_ok=True)
    key = ec.generate_private_key(ec.SECP256R1())
    subject = x509.Name([x509.NameAttribute(NameOID.COUNTRY_NAME, "AT"),
                         x509.NameAttribute(NameOID.ORGANIZATION_NAME, "stand-in card CA (stubs/card)"),
                         x509.NameAttribute(NameOID.COMMON_NAME, name)])
    now = datetime.datetime.now(datetime.timezone.utc)
    cert = (x509.CertificateBuilder().subject_name(subject).issuer_name(subject).public_key(key.public_key())
            .serial_number(x509.random_serial_number())
            .not_valid_before(now - datetime.timedelta(days=1)).not_valid_after(now + datetime.timedelta(days=3650))
            .add_extension(x509.BasicConstraints(ca=True, path_length=0), critical=True)
            .add_extension(x509.SubjectKeyIdentifier.from_public_key(key.public_key()), critical=False)
            .sign(key, hashes.SHA256()))
    with open(key_path, "wb") as f:
        f.write(key.private_bytes(serialization.Encoding.PEM, serialization.PrivateFormat.PKCS8,
                                  serialization.NoEncryption()))
    with open(cert_path, "wb") as f:
        f.write(cert.public_bytes(serialization.Encoding.PEM))
    return key, cert


def holder_cert(issuer, public_key, holder, serial, usage):
    given, family, _ = holder
    ca_key, ca_cert = issuer
    subject = x509.Name([x509.NameAttribute(NameOID.COUNTRY_NAME, "AT"),
                         x509.NameAttribute(NameOID.COMMON_NAME, f"{given} {family}"),
                         x509.NameAttribute(NameOID.SURNAME, family),
                         x509.NameAttribute(NameOID.GIVEN_NAME, given),
                         x509.NameAttribute(NameOID.SERIAL_NUMBER, serial)])
    now = datetime.datetime.now(datetime.timezone.utc)
    return (x509.CertificateBuilder().subject_name(subject).issuer_name(ca_cert.subject).public_key(public_key)
            .serial_number(x509.random_serial_number())
            .not_valid_before(now - datetime.timedelta(days=1)).not_valid_after(now + datetime.timedelta(days=1825))
            .add_extension(x509.BasicConstraints(ca=False, path_length=None), critical=True)
            .add_extension(usage, critical=True)
            .add_extension(x509.SubjectKeyIdentifier.from_public_key(public_key), critical=False)
            .add_extension(x509.AuthorityKeyIdentifier.from_issuer_public_key(ca_key.public_key()), critical=False)
            .sign(ca_key, hashes.SHA256()))


def key_usage(**on):
    names = ["digital_signature", "content_commitment", "key_encipherment", "data_encipherment",
             "key_agreement", "key_cert_sign", "crl_sign", "encipher_only", "decipher_only"]
    return x509.KeyUsage(**{n: on.get(n, False) for n in names})


def personenbindung(issuer, holder, serial):
    """Identity link: SEQUENCE { version, issuer template, assertion id, issue instant, [0] person data,
    citizen public key references, signature (ECDSA r||s of the issuing CA over the person data) }.
    Its length is made a multiple of 0x0101, so the INFOBOX length field reads the same in either byte order."""
    given, family, dob = holder
    base_id = base64.b64encode(os.urandom(18)).decode()
    person = tlv(0xA0, tlv(0x30, utf8(base_id) + utf8(given) + utf8(family) + utf8(dob)))
    keys = tlv(0x30, tlv(0xA0, tlv(0x02, b"\x01")) + tlv(0xA0, tlv(0x02, b"\x02")))
    r, s = decode_dss_signature(issuer[0].sign(person, ec.ECDSA(hashes.SHA256())))
    signature = tlv(0x03, b"\x00" + r.to_bytes(32, "big") + s.to_bytes(32, "big"))
    instant = datetime.datetime.now(datetime.timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")
    for pad in range(600):
        body = (tlv(0x02, b"\x01") + utf8("http://www.buergerkarte.at/namespaces/personenbindung/20020506#")
                + utf8(serial + ("." + "0" * pad if pad else "")) + utf8(instant) + person + keys + signature)
        der = tlv(0x30, body)
        if len(der) % 0x0101 == 0:
            return der
    raise RuntimeError("no fitting length")


def main():
    number, token_label, user_pin = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    serial = f"{1000000000000000 + number}"
    reader = f"Virtual PCD 00 {number - 1:02d}"
    holder = HOLDERS[number]
    sig_ca, enc_ca = ca("a-sign-Premium-Sig-05"), ca("a-sign-Premium-Enc-05")

    lib = PyKCS11.PyKCS11Lib()
    lib.load(SOFTHSM_LIB)
    slot = next(s for s in lib.getSlotList(tokenPresent=True) if lib.getTokenInfo(s).label.strip() == token_label)
    hsm_serial = lib.getTokenInfo(slot).serialNumber.strip()
    session = lib.openSession(slot, PyKCS11.CKF_SERIAL_SESSION | PyKCS11.CKF_RW_SESSION)
    session.login(user_pin)

    def attrs(session, obj, *types):
        return [bytes(v) if isinstance(v, (tuple, list)) else v for v in session.getAttributeValue(obj, list(types))]

    common = [(PyKCS11.CKA_TOKEN, True), (PyKCS11.CKA_PRIVATE, False)]
    pub, _ = session.generateKeyPair(
        common + [(PyKCS11.CKA_LABEL, "PK.CH.SIG"), (PyKCS11.CKA_ID, b"\x01"), (PyKCS11.CKA_KEY_TYPE, PyKCS11.CKK_EC),
                  (PyKCS11.CKA_EC_PARAMS, P256), (PyKCS11.CKA_VERIFY, True), (PyKCS11.CKA_ENCRYPT, False),
                  (PyKCS11.CKA_WRAP, False), (PyKCS11.CKA_DERIVE, False)],
        common + [(PyKCS11.CKA_LABEL, "SK.CH.SIG"), (PyKCS11.CKA_ID, b"\x01"), (PyKCS11.CKA_KEY_TYPE, PyKCS11.CKK_EC),
                  (PyKCS11.CKA_SIGN, True), (PyKCS11.CKA_DECRYPT, False), (PyKCS11.CKA_UNWRAP, False),
                  (PyKCS11.CKA_DERIVE, False), (PyKCS11.CKA_SENSITIVE, True), (PyKCS11.CKA_EXTRACTABLE, False)],
        mecha=PyKCS11.MechanismECGENERATEKEYPAIR)
    point = attrs(session, pub, PyKCS11.CKA_EC_POINT)[0]
    sig_key = ec.EllipticCurvePublicKey.from_encoded_point(ec.SECP256R1(), point[2:] if point[0] == 0x04 and point[1] == 0x41 else point)

    pub, _ = session.generateKeyPair(
        common + [(PyKCS11.CKA_LABEL, "PK.CH.EKEY"), (PyKCS11.CKA_ID, b"\x02"), (PyKCS11.CKA_KEY_TYPE, PyKCS11.CKK_RSA),
                  (PyKCS11.CKA_MODULUS_BITS, 2048), (PyKCS11.CKA_PUBLIC_EXPONENT, b"\x01\x00\x01"),
                  (PyKCS11.CKA_VERIFY, True), (PyKCS11.CKA_ENCRYPT, True), (PyKCS11.CKA_WRAP, True)],
        common + [(PyKCS11.CKA_LABEL, "SK.CH.EKEY"), (PyKCS11.CKA_ID, b"\x02"), (PyKCS11.CKA_KEY_TYPE, PyKCS11.CKK_RSA),
                  (PyKCS11.CKA_SIGN, True), (PyKCS11.CKA_DECRYPT, True), (PyKCS11.CKA_UNWRAP, True),
                  (PyKCS11.CKA_SENSITIVE, True), (PyKCS11.CKA_EXTRACTABLE, False)],
        mecha=PyKCS11.MechanismRSAGENERATEKEYPAIR)
    modulus, exponent = attrs(session, pub, PyKCS11.CKA_MODULUS, PyKCS11.CKA_PUBLIC_EXPONENT)
    enc_key = rsa.RSAPublicNumbers(int.from_bytes(exponent, "big"), int.from_bytes(modulus, "big")).public_key()

    for label, key_id, cert in (
            ("C.CH.SIG", b"\x01", holder_cert(sig_ca, sig_key, holder, serial, key_usage(content_commitment=True))),
            ("C.CH.EKEY", b"\x02", holder_cert(enc_ca, enc_key, holder, serial, key_usage(
                digital_signature=True, key_encipherment=True, data_encipherment=True)))):
        der = cert.public_bytes(serialization.Encoding.DER)
        session.createObject(common + [
            (PyKCS11.CKA_CLASS, PyKCS11.CKO_CERTIFICATE), (PyKCS11.CKA_CERTIFICATE_TYPE, PyKCS11.CKC_X_509),
            (PyKCS11.CKA_LABEL, label), (PyKCS11.CKA_ID, key_id), (PyKCS11.CKA_VALUE, der),
            (PyKCS11.CKA_SUBJECT, cert.subject.public_bytes()), (PyKCS11.CKA_ISSUER, cert.issuer.public_bytes()),
            (PyKCS11.CKA_SERIAL_NUMBER, tlv(0x02, cert.serial_number.to_bytes(20, "big").lstrip(b"\x00")))])

    pb = personenbindung(sig_ca, holder, serial)
    infobox = b"AIK\x01" + bytes([1, 0]) + len(pb).to_bytes(2, "big") + pb
    for label, value in (("PERSONENBINDUNG", pb), ("INFOBOX", infobox), ("0x01", pb)):  # 0x<tag>: one infobox tag
        session.createObject(common + [(PyKCS11.CKA_CLASS, PyKCS11.CKO_DATA), (PyKCS11.CKA_LABEL, label),
                                       (PyKCS11.CKA_APPLICATION, "a.sign"), (PyKCS11.CKA_VALUE, value),
                                       (PyKCS11.CKA_MODIFIABLE, True)])
    session.logout()
    session.closeSession()

    with open(f"{CARD_DIR}/card{number}.chipid", "w") as f:
        f.write("5A0A" + os.urandom(10).hex().upper() + "\n")
    lines = []
    if os.path.exists(f"{CARD_DIR}/cards.conf"):
        with open(f"{CARD_DIR}/cards.conf") as f:
            lines = [l for l in f if l.split("\t")[3].strip() != reader]
    lines.append(f"{hsm_serial}\t{serial}\t{MODEL}\t{reader}\n")
    with open(f"{CARD_DIR}/cards.conf.new", "w") as f:
        f.writelines(sorted(lines, key=lambda l: l.split("\t")[3]))
    os.replace(f"{CARD_DIR}/cards.conf.new", f"{CARD_DIR}/cards.conf")


if __name__ == "__main__":
    main()
