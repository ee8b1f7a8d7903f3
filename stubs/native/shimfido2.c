/*
 * shimfido2.c - stand-in for the product's native FIDO2 library "shimfido2"
 * (libshimfido2.so), written from its callers (src/Client/Fido2/
 * Fido2Communication.cs, ApplicationContext.cs).  It is NOT the product
 * library and talks to no device: it is a plain software authenticator.
 *
 * Authenticator:
 *   - One ES256 (P-256) key of its own, kept as an unencrypted PEM in the file
 *     named by $SHIMFIDO2_KEY_FILE, or, if unset, "shimfido2-key.pem" in the
 *     directory of this library.  It is created (mode 0600) on first use.
 *   - Credential id = SHA-256 of the uncompressed public point (32 bytes), so
 *     the same credential is returned for every relying party.
 *   - Optional PIN: if $SHIMFIDO2_PIN is set and non-empty, every request must
 *     carry "pin"; missing -> 0x36 (PinRequired), wrong -> 0x31 (PinInvalid).
 *     No retry counter / blocking.  UV flag is set only after a PIN check.
 *   - User presence is always asserted (UP flag); signature counter is always 0;
 *     AAGUID is all zeros; attestation format "none"; no extensions.
 *
 * C interface (matches Fido2Communication.cs):
 *   typedef struct { int32_t code; } Fido2Error;   // C#: struct Fido2Error { Fido2ErrorCode Code; }
 *   char *shim_fido2_register(const char *requestJson, Fido2Error *err);
 *   char *shim_fido2_authenticate(const char *requestJson, Fido2Error *err);
 *   void  shim_fido2_set_log_callback(void (*cb)(const char *), int level);
 * On success: err->code = 0 and a malloc'd JSON string is returned (freed by
 * the .NET marshaller).  On failure: NULL and err->code = a Fido2ErrorCode:
 *   0x02 invalid request JSON/parameter, 0x36 PIN required, 0x31 PIN invalid,
 *   0x2E no credentials (allowCredentials given but ours not in it),
 *   -9 internal (key file or crypto failure).
 *
 * Request JSON (both calls) - what Fido2Handler sends (src/Client/Fido2/
 * Fido2Handler.cs):  {"challenge": "<seed challenge>", "pin": "1234"}
 *   "pin"        optional, see PIN above.
 *   "challenge"  the FIDO2 seed's challenge string from the controller.  It is
 *                EITHER the WebAuthn options serialized as a JSON string (what
 *                the controller stand-in must send; e.g. Fido2NetLib's
 *                options.ToJson()), OR a base64url challenge, in which case the
 *                options fields below must sit in the request object itself.
 *   Options fields read (byte fields base64url; standard base64 also accepted):
 *     "challenge": "<base64url>"           required
 *     "rp": {"id": "example.com", ...}     PublicKeyCredentialCreationOptions style, or
 *     "rpId": "example.com"                PublicKeyCredentialRequestOptions style (one is required)
 *     "allowCredentials": [{"type":"public-key","id":"<base64url>"}, ...]
 *                                          optional (authenticate): must list our id if non-empty
 *     "origin": "https://example.com"      optional (request or options; not a WebAuthn
 *                                          option), default "https://" + rpId
 *   Other fields (user, pubKeyCredParams, timeout, userVerification,
 *   excludeCredentials, ...) are ignored: the key is always ES256.
 *   Example: {"challenge":"{\"challenge\":\"q83v\",\"rpId\":\"localhost\",\"allowCredentials\":[]}","pin":"1234"}
 *
 * Result JSON = WebAuthn PublicKeyCredential JSON (base64url, no padding):
 *   register:
 *   {"id":"<credId>","rawId":"<credId>","type":"public-key",
 *    "response":{"clientDataJSON":"<b64url>","attestationObject":"<b64url>"},
 *    "clientExtensionResults":{}}
 *     attestationObject = CBOR {"fmt":"none","attStmt":{},"authData":bytes},
 *     authData = SHA-256(rpId) | flags (0x41, or 0x45 with PIN) | counter 0 (4 bytes)
 *                | AAGUID (16 zero bytes) | credIdLen (2 bytes BE) | credId
 *                | COSE_Key {1:2, 3:-7, -1:1, -2:x, -3:y}
 *   authenticate:
 *   {"id":"<credId>","rawId":"<credId>","type":"public-key",
 *    "response":{"clientDataJSON":"<b64url>","authenticatorData":"<b64url>","signature":"<b64url>"},
 *    "clientExtensionResults":{}}
 *     authenticatorData = SHA-256(rpId) | flags (0x01, or 0x05 with PIN) | counter 0
 *     signature = ECDSA P-256 SHA-256, DER, over authenticatorData || SHA-256(clientDataJSON)
 *   clientDataJSON = {"type":"webauthn.create"|"webauthn.get","challenge":"<b64url>",
 *                     "origin":"<origin>","crossOrigin":false}
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#include <openssl/core_names.h>
#include <openssl/crypto.h>
#include <openssl/err.h>
#include <openssl/evp.h>
#include <openssl/pem.h>

typedef struct {
    int32_t code;
} Fido2Error;

enum {
    FIDO_OK = 0,
    FIDO_ERR_INTERNAL = -9,
    FIDO_ERR_INVALID_PARAMETER = 0x02,
    FIDO_ERR_NO_CREDENTIALS = 0x2E,
    FIDO_ERR_PIN_INVALID = 0x31,
    FIDO_ERR_PIN_REQUIRED = 0x36
};

typedef void (*fido_log_cb)(const char *);
static fido_log_cb g_log_cb;
static int g_log_level = -1;

static void flog(int level, const char *fmt, ...)
{
    char buf[512];
    fido_log_cb cb = g_log_cb;
    va_list ap;
    if (!cb || g_log_level < 0 || level > g_log_level)
        return;
    va_start(ap, fmt);
    vsnprintf(buf, sizeof buf, fmt, ap);
    va_end(ap);
    cb(buf);
}

void shim_fido2_set_log_callback(fido_log_cb cb, int level)
{
    g_log_cb = cb;
    g_log_level = level;
    flog(2, "shimfido2 stand-in: log level %d", level);
}

/* ---- growable buffer ---- */
typedef struct {
    unsigned char *p;
    size_t n, cap;
    int oom;
} Buf;

static void put(Buf *b, const void *d, size_t n)
{
    if (b->oom)
        return;
    if (b->n + n + 1 > b->cap) {
        size_t cap = (b->n + n + 1) * 2;
        unsigned char *q = realloc(b->p, cap);
        if (!q) {
            b->oom = 1;
            return;
        }
        b->p = q;
        b->cap = cap;
    }
    memcpy(b->p + b->n, d, n);
    b->n += n;
    b->p[b->n] = 0;
}
static void puts_(Buf *b, const char *s) { put(b, s, strlen(s)); }
static void putc_(Buf *b, unsigned char c) { put(b, &c, 1); }

/* ---- base64url ---- */
static const char B64U[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";

static void put_b64url(Buf *b, const unsigned char *d, size_t n)
{
    size_t i;
    for (i = 0; i + 2 < n; i += 3) {
        uint32_t v = (uint32_t)d[i] << 16 | (uint32_t)d[i + 1] << 8 | d[i + 2];
        putc_(b, B64U[v >> 18]);
        putc_(b, B64U[(v >> 12) & 63]);
        putc_(b, B64U[(v >> 6) & 63]);
        putc_(b, B64U[v & 63]);
    }
    if (n - i == 1) {
        uint32_t v = (uint32_t)d[i] << 16;
        putc_(b, B64U[v >> 18]);
        putc_(b, B64U[(v >> 12) & 63]);
    } else if (n - i == 2) {
        uint32_t v = (uint32_t)d[i] << 16 | (uint32_t)d[i + 1] << 8;
        putc_(b, B64U[v >> 18]);
        putc_(b, B64U[(v >> 12) & 63]);
        putc_(b, B64U[(v >> 6) & 63]);
    }
}

/* Accepts base64url or standard base64, with or without padding. */
static int b64_decode(const char *s, Buf *out)
{
    uint32_t acc = 0;
    int bits = 0;
    for (; *s && *s != '='; s++) {
        int v;
        char c = *s;
        if (c >= 'A' && c <= 'Z') v = c - 'A';
        else if (c >= 'a' && c <= 'z') v = c - 'a' + 26;
        else if (c >= '0' && c <= '9') v = c - '0' + 52;
        else if (c == '-' || c == '+') v = 62;
        else if (c == '_' || c == '/') v = 63;
        else return -1;
        acc = acc << 6 | (uint32_t)v;
        bits += 6;
        if (bits >= 8) {
            bits -= 8;
            putc_(out, (unsigned char)(acc >> bits));
        }
    }
    return out->oom ? -1 : 0;
}

/* ---- minimal JSON reader (enough to pick fields out of the request) ---- */
static const char *ws(const char *p)
{
    while (p && (*p == ' ' || *p == '\t' || *p == '\n' || *p == '\r'))
        p++;
    return p;
}

static const char *skip_string(const char *p)
{
    if (*p != '"')
        return NULL;
    for (p++; *p && *p != '"'; p++)
        if (*p == '\\' && !*++p)
            return NULL;
    return *p == '"' ? p + 1 : NULL;
}

static const char *skip_value(const char *p, int depth)
{
    p = ws(p);
    if (!p || depth > 64)
        return NULL;
    if (*p == '"')
        return skip_string(p);
    if (*p == '{' || *p == '[') {
        char close = *p == '{' ? '}' : ']';
        p = ws(p + 1);
        if (*p == close)
            return p + 1;
        for (;;) {
            if (close == '}') {
                p = ws(skip_string(ws(p)));
                if (!p || *p != ':')
                    return NULL;
                p++;
            }
            p = ws(skip_value(p, depth + 1));
            if (!p)
                return NULL;
            if (*p == close)
                return p + 1;
            if (*p != ',')
                return NULL;
            p++;
        }
    }
    if (!strchr("-0123456789tfn", *p) || !*p)
        return NULL;
    while (*p && strchr("+-.0123456789eEtruefalsn", *p))
        p++;
    return p;
}

/* obj points at '{'; returns the start of the value of member `key`, or NULL. */
static const char *obj_get(const char *obj, const char *key)
{
    size_t kl = strlen(key);
    const char *p = ws(obj);
    if (!p || *p != '{')
        return NULL;
    p = ws(p + 1);
    while (p && *p == '"') {
        const char *ke = skip_string(p), *v;
        int match = ke && (size_t)(ke - p - 2) == kl && memcmp(p + 1, key, kl) == 0;
        p = ws(ke);
        if (!p || *p != ':')
            return NULL;
        v = ws(p + 1);
        if (match)
            return v;
        p = ws(skip_value(v, 0));
        if (!p || *p != ',')
            return NULL;
        p = ws(p + 1);
    }
    return NULL;
}

/* v points at a JSON string; returns it unescaped (UTF-8, malloc'd) or NULL. */
static char *get_str(const char *v)
{
    Buf b = { 0 };
    if (!v || *v != '"' || !skip_string(v))
        return NULL;
    for (v++; *v != '"'; v++) {
        if (*v != '\\') {
            putc_(&b, (unsigned char)*v);
            continue;
        }
        switch (*++v) {
        case 'b': putc_(&b, '\b'); break;
        case 'f': putc_(&b, '\f'); break;
        case 'n': putc_(&b, '\n'); break;
        case 'r': putc_(&b, '\r'); break;
        case 't': putc_(&b, '\t'); break;
        case 'u': {
            unsigned int cp;
            if (sscanf(v + 1, "%4x", &cp) != 1) {
                free(b.p);
                return NULL;
            }
            v += 4;
            if (cp < 0x80) {
                putc_(&b, (unsigned char)cp);
            } else if (cp < 0x800) {
                putc_(&b, (unsigned char)(0xC0 | cp >> 6));
                putc_(&b, (unsigned char)(0x80 | (cp & 63)));
            } else { /* surrogate pairs are not combined: not needed for the fields read */
                putc_(&b, (unsigned char)(0xE0 | cp >> 12));
                putc_(&b, (unsigned char)(0x80 | ((cp >> 6) & 63)));
                putc_(&b, (unsigned char)(0x80 | (cp & 63)));
            }
            break;
        }
        default: putc_(&b, (unsigned char)*v);
        }
    }
    if (!b.p)
        put(&b, "", 0);
    if (b.oom) {
        free(b.p);
        return NULL;
    }
    return (char *)b.p;
}

static void put_json_str(Buf *b, const char *s)
{
    putc_(b, '"');
    for (; *s; s++) {
        unsigned char c = (unsigned char)*s;
        if (c == '"' || c == '\\') {
            putc_(b, '\\');
            putc_(b, c);
        } else if (c < 0x20) {
            char e[8];
            snprintf(e, sizeof e, "\\u%04x", c);
            puts_(b, e);
        } else {
            putc_(b, c);
        }
    }
    putc_(b, '"');
}

/* ---- key ---- */
static char *key_path(void)
{
    const char *env = getenv("SHIMFIDO2_KEY_FILE");
    Dl_info info;
    char *path, *slash;
    if (env && *env)
        return strdup(env);
    if (!dladdr((void *)key_path, &info) || !info.dli_fname)
        return NULL;
    path = malloc(strlen(info.dli_fname) + 32);
    if (!path)
        return NULL;
    strcpy(path, info.dli_fname);
    slash = strrchr(path, '/');
    strcpy(slash ? slash + 1 : path, "shimfido2-key.pem");
    return path;
}

static EVP_PKEY *load_or_create_key(void)
{
    char *path = key_path();
    EVP_PKEY *pkey = NULL;
    FILE *f;
    int fd;
    if (!path)
        return NULL;
    if ((f = fopen(path, "r")) != NULL) {
        pkey = PEM_read_PrivateKey(f, NULL, NULL, NULL);
        fclose(f);
        if (!pkey)
            flog(1, "shimfido2: cannot read key from %s", path);
        free(path);
        return pkey;
    }
    pkey = EVP_EC_gen("P-256");
    fd = pkey ? open(path, O_WRONLY | O_CREAT | O_EXCL, 0600) : -1;
    if (fd < 0 && errno == EEXIST) { /* created concurrently: use that one */
        EVP_PKEY_free(pkey);
        pkey = NULL;
        if ((f = fopen(path, "r")) != NULL) {
            pkey = PEM_read_PrivateKey(f, NULL, NULL, NULL);
            fclose(f);
        }
    } else if (fd < 0 || !(f = fdopen(fd, "w")) || PEM_write_PrivateKey(f, pkey, NULL, NULL, 0, NULL, NULL) != 1) {
        flog(1, "shimfido2: cannot create key file %s", path);
        EVP_PKEY_free(pkey);
        pkey = NULL;
        if (fd >= 0)
            close(fd);
    } else {
        fclose(f);
        flog(1, "shimfido2: created new authenticator key %s", path);
    }
    free(path);
    return pkey;
}

/* ---- request handling ---- */
typedef struct {
    EVP_PKEY *key;
    unsigned char pub[65];     /* 0x04 | x | y */
    unsigned char cred_id[32];
    unsigned char rp_hash[32];
    char *client_data;         /* clientDataJSON text */
    char *inner;               /* options JSON unescaped from "challenge", if any */
    const char *opts;          /* the options object: inner, or the request itself */
    int uv;
} Ctx;

static void ctx_free(Ctx *c)
{
    EVP_PKEY_free(c->key);
    free(c->client_data);
    free(c->inner);
}

/* Parses the common part and checks the PIN; returns FIDO_OK or an error code. */
static int prepare(const char *req, const char *type, Ctx *c)
{
    const char *rp, *end;
    char *challenge_s = NULL, *rp_id = NULL, *origin = NULL, *pin = NULL;
    const char *want_pin = getenv("SHIMFIDO2_PIN");
    Buf chal = { 0 }, cd = { 0 };
    size_t publen = 0;
    int rc = FIDO_ERR_INVALID_PARAMETER;

    memset(c, 0, sizeof *c);
    end = req ? ws(skip_value(req, 0)) : NULL;
    if (!end || *end || *ws(req) != '{') {
        flog(1, "shimfido2: request is not a JSON object");
        return FIDO_ERR_INVALID_PARAMETER;
    }
    c->opts = req;
    challenge_s = get_str(obj_get(req, "challenge"));
    if (challenge_s && *ws(challenge_s) == '{') { /* "challenge" holds the options JSON */
        c->inner = challenge_s;
        end = ws(skip_value(c->inner, 0));
        if (!end || *end) {
            flog(1, "shimfido2: 'challenge' holds malformed options JSON");
            challenge_s = NULL;
            goto out;
        }
        c->opts = c->inner;
        challenge_s = get_str(obj_get(c->opts, "challenge"));
    }
    rp_id = get_str(obj_get(c->opts, "rpId"));
    if (!rp_id && (rp = obj_get(c->opts, "rp")) != NULL)
        rp_id = get_str(obj_get(rp, "id"));
    origin = get_str(obj_get(req, "origin"));
    if (!origin)
        origin = get_str(obj_get(c->opts, "origin"));
    pin = get_str(obj_get(req, "pin"));
    if (!challenge_s || b64_decode(challenge_s, &chal) != 0 || chal.n == 0 || !rp_id || !*rp_id) {
        flog(1, "shimfido2: request needs a base64url 'challenge' and 'rpId' or 'rp.id'");
        goto out;
    }
    if (want_pin && *want_pin) {
        if (!pin || !*pin) {
            rc = FIDO_ERR_PIN_REQUIRED;
            goto out;
        }
        if (strlen(pin) != strlen(want_pin) || CRYPTO_memcmp(pin, want_pin, strlen(pin)) != 0) {
            rc = FIDO_ERR_PIN_INVALID;
            goto out;
        }
        c->uv = 1;
    }
    rc = FIDO_ERR_INTERNAL;
    if (!(c->key = load_or_create_key()) ||
        EVP_PKEY_get_octet_string_param(c->key, OSSL_PKEY_PARAM_ENCODED_PUBLIC_KEY, c->pub, sizeof c->pub, &publen) != 1 ||
        publen != 65 || c->pub[0] != 4 ||
        !EVP_Digest(c->pub, 65, c->cred_id, NULL, EVP_sha256(), NULL) ||
        !EVP_Digest(rp_id, strlen(rp_id), c->rp_hash, NULL, EVP_sha256(), NULL))
        goto out;

    puts_(&cd, "{\"type\":\"");
    puts_(&cd, type);
    puts_(&cd, "\",\"challenge\":\"");
    put_b64url(&cd, chal.p, chal.n);
    puts_(&cd, "\",\"origin\":");
    if (origin && *origin) {
        put_json_str(&cd, origin);
    } else {
        Buf o = { 0 };
        puts_(&o, "https://");
        puts_(&o, rp_id);
        put_json_str(&cd, o.oom ? "" : (char *)o.p);
        free(o.p);
    }
    puts_(&cd, ",\"crossOrigin\":false}");
    if (cd.oom)
        goto out;
    c->client_data = (char *)cd.p;
    cd.p = NULL;
    rc = FIDO_OK;
    flog(2, "shimfido2: %s for rp '%s'%s", type, rp_id, c->uv ? " (PIN verified)" : "");
out:
    if (rc != FIDO_OK)
        flog(1, "shimfido2: %s failed with 0x%x", type, rc);
    if (challenge_s != c->inner)
        free(challenge_s);
    free(rp_id);
    free(origin);
    free(pin);
    free(chal.p);
    free(cd.p);
    return rc;
}

static void put_cbor_head(Buf *b, unsigned char major, size_t n)
{
    major <<= 5;
    if (n < 24) {
        putc_(b, (unsigned char)(major | n));
    } else if (n < 256) {
        putc_(b, major | 24);
        putc_(b, (unsigned char)n);
    } else {
        putc_(b, major | 25);
        putc_(b, (unsigned char)(n >> 8));
        putc_(b, (unsigned char)n);
    }
}

static void put_cbor_text(Buf *b, const char *s)
{
    put_cbor_head(b, 3, strlen(s));
    puts_(b, s);
}

static void put_auth_data_head(Buf *b, const Ctx *c, unsigned char flags)
{
    static const unsigned char zero_counter[4] = { 0 };
    put(b, c->rp_hash, 32);
    putc_(b, (unsigned char)(flags | 0x01 | (c->uv ? 0x04 : 0)));
    put(b, zero_counter, 4);
}

static void put_result_head(Buf *r, const Ctx *c)
{
    puts_(r, "{\"id\":\"");
    put_b64url(r, c->cred_id, 32);
    puts_(r, "\",\"rawId\":\"");
    put_b64url(r, c->cred_id, 32);
    puts_(r, "\",\"type\":\"public-key\",\"response\":{\"clientDataJSON\":\"");
    put_b64url(r, (const unsigned char *)c->client_data, strlen(c->client_data));
    puts_(r, "\"");
}

static char *finish(Buf *r, Fido2Error *err)
{
    puts_(r, "},\"clientExtensionResults\":{}}");
    if (r->oom) {
        free(r->p);
        if (err)
            err->code = FIDO_ERR_INTERNAL;
        return NULL;
    }
    if (err)
        err->code = FIDO_OK;
    return (char *)r->p;
}

char *shim_fido2_register(const char *request, Fido2Error *err)
{
    static const unsigned char aaguid[16] = { 0 };
    static const unsigned char cose_head[] = { 0xa5, 0x01, 0x02, 0x03, 0x26, 0x20, 0x01, 0x21, 0x58, 0x20 };
    static const unsigned char cose_y[] = { 0x22, 0x58, 0x20 };
    Ctx c;
    Buf ad = { 0 }, att = { 0 }, r = { 0 };
    int rc = prepare(request, "webauthn.create", &c);
    if (rc != FIDO_OK) {
        ctx_free(&c);
        if (err)
            err->code = rc;
        return NULL;
    }
    put_auth_data_head(&ad, &c, 0x40 /* AT */);
    put(&ad, aaguid, 16);
    putc_(&ad, 0);
    putc_(&ad, 32);
    put(&ad, c.cred_id, 32);
    put(&ad, cose_head, sizeof cose_head);
    put(&ad, c.pub + 1, 32);
    put(&ad, cose_y, sizeof cose_y);
    put(&ad, c.pub + 33, 32);

    put_cbor_head(&att, 5, 3);
    put_cbor_text(&att, "fmt");
    put_cbor_text(&att, "none");
    put_cbor_text(&att, "attStmt");
    put_cbor_head(&att, 5, 0);
    put_cbor_text(&att, "authData");
    put_cbor_head(&att, 2, ad.n);
    put(&att, ad.p, ad.n);

    put_result_head(&r, &c);
    puts_(&r, ",\"attestationObject\":\"");
    if (!att.oom)
        put_b64url(&r, att.p, att.n);
    else
        r.oom = 1;
    puts_(&r, "\"");
    free(ad.p);
    free(att.p);
    ctx_free(&c);
    return finish(&r, err);
}

/* 1 if allowCredentials is absent/empty or lists our id, 0 if not, -1 if malformed. */
static int allowed(const char *req, const unsigned char *cred_id)
{
    const char *p = obj_get(req, "allowCredentials");
    int any = 0;
    if (!p || strncmp(p, "null", 4) == 0)
        return 1;
    if (*p != '[')
        return -1;
    p = ws(p + 1);
    while (*p && *p != ']') {
        char *id = get_str(obj_get(p, "id"));
        Buf d = { 0 };
        int match = id && b64_decode(id, &d) == 0 && d.n == 32 && memcmp(d.p, cred_id, 32) == 0;
        free(id);
        free(d.p);
        if (match)
            return 1;
        any = 1;
        p = ws(skip_value(p, 0));
        if (!p)
            return -1;
        if (*p == ',')
            p = ws(p + 1);
    }
    return any ? 0 : 1;
}

char *shim_fido2_authenticate(const char *request, Fido2Error *err)
{
    Ctx c;
    Buf ad = { 0 }, r = { 0 };
    unsigned char cd_hash[32], sig[80];
    size_t siglen = sizeof sig;
    EVP_MD_CTX *md = NULL;
    int rc = prepare(request, "webauthn.get", &c), a;

    if (rc == FIDO_OK && (a = allowed(c.opts, c.cred_id)) != 1) {
        rc = a == 0 ? FIDO_ERR_NO_CREDENTIALS : FIDO_ERR_INVALID_PARAMETER;
        flog(1, "shimfido2: webauthn.get failed with 0x%x (allowCredentials)", rc);
    }
    if (rc == FIDO_OK) {
        put_auth_data_head(&ad, &c, 0);
        EVP_Digest(c.client_data, strlen(c.client_data), cd_hash, NULL, EVP_sha256(), NULL);
        put(&ad, cd_hash, 32); /* temporarily append the hash: the signed message */
        md = EVP_MD_CTX_new();
        if (ad.oom || !md || EVP_DigestSignInit(md, NULL, EVP_sha256(), NULL, c.key) != 1 ||
            EVP_DigestSign(md, sig, &siglen, ad.p, ad.n) != 1)
            rc = FIDO_ERR_INTERNAL;
        ad.n -= 32;
    }
    if (rc != FIDO_OK) {
        EVP_MD_CTX_free(md);
        free(ad.p);
        ctx_free(&c);
        ERR_clear_error();
        if (err)
            err->code = rc;
        return NULL;
    }
    put_result_head(&r, &c);
    puts_(&r, ",\"authenticatorData\":\"");
    put_b64url(&r, ad.p, ad.n);
    puts_(&r, "\",\"signature\":\"");
    put_b64url(&r, sig, siglen);
    puts_(&r, "\"");
    EVP_MD_CTX_free(md);
    free(ad.p);
    ctx_free(&c);
    return finish(&r, err);
}
