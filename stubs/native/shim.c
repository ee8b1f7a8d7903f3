/*
 * shim.c - stand-in for the product's native TLS library "shim" (libshim.so).
 *
 * Written from its callers only (src/shared/Ssl/SslWrapper.cs, SslSocket.cs,
 * ApplicationContext.cs, AppSettings.cs, VpnDriverCommunication.cs and the
 * ISslProvider users).  It is a plain TLS client over OpenSSL 3 for the
 * controller REST path (https) plus the few utility calls made at start-up and
 * for VPN-certificate provisioning.  It is NOT the product library.
 *
 * Implemented (what the callers need):
 *   shim_connect        TLS client over TCP (tunnel=0 only).  ca != NULL: verify
 *                       the chain against the given PEM and the peer name
 *                       (hostname if non-empty, else ip; IP literals are
 *                       matched against IP SANs).  ca == NULL: unverified.
 *                       p12 (base64 PKCS#12 from shim_pkcs12_create, no
 *                       password) is used as a client certificate if given.
 *                       realip, if set, is bound as the source address.
 *                       tunnel/dtls/quic and SPA with a non-empty key are
 *                       refused with SHIM_ERR_UNSUPPORTED (not implemented).
 *   shim_read/shim_write (with timeout in seconds), shim_get_last_error,
 *   shim_disconnect, shim_get_ssl_version (malloc'd), shim_set_log_callback,
 *   shim_mum_enable     always -2 (NO_DLL: there is no multi-user filter),
 *   shim_rsa_keygen     malloc'd PEM "BEGIN PRIVATE KEY" (PKCS#8, unencrypted),
 *   shim_pkcs12_create  malloc'd base64 (one line, no newlines) of a DER
 *                       PKCS#12 holding cert+key, no password.
 * Strings returned to C# through `string?` return marshalling are freed by the
 * .NET marshaller with free() on Linux, so they are malloc'd here.
 *
 * Error out-parameter (must match the C# struct Shared.Vpn.VpnDriverError):
 *   typedef struct { int32_t code; int32_t sslError; char message[256]; } VpnDriverError;
 *   code     = VpnErrorCode value (see enum below; matches
 *              src/Client/Shared/Vpn/VpnDriverError.cs and VpnErrorCode.cs),
 *   sslError = X509 verify result on certificate errors, else SSL_get_error()
 *              / errno / 0,
 *   message  = NUL-terminated ASCII text.
 *
 * Handles are small integers (1..MAX_CONN); 0 means failure.
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <errno.h>
#include <fcntl.h>
#include <netdb.h>
#include <poll.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#include <openssl/bio.h>
#include <openssl/err.h>
#include <openssl/evp.h>
#include <openssl/pem.h>
#include <openssl/pkcs12.h>
#include <openssl/ssl.h>
#include <openssl/x509v3.h>

/* Error codes.  0..6 are the C# enum Shared.Vpn.VpnErrorCode
 * (src/Client/Shared/Vpn/VpnErrorCode.cs); the C# side maps them in
 * VpnErrorCodeExtensions.ToException (1 -> CertificateInvalidException(InvalidCa),
 * 2..6 -> CertificateInvalidException(false)).  100.. are failures that the C#
 * enum has no name for; ToException turns any of them into SslConnectException. */
enum {
    SHIM_ERR_NONE = 0,
    SHIM_ERR_BAD_CA = 1,            /* BadCACertificate: chain not trusted by the given CA, or CA PEM unusable */
    SHIM_ERR_BAD_CLIENT_CERT = 2,   /* BadClientCertificate: bad p12 or refused by the server */
    SHIM_ERR_BAD_SERVER_CERT = 3,   /* BadServerCertificate: expired, not yet valid, wrong usage */
    SHIM_ERR_CRL_REVOKED = 4,       /* CrlCertRevoked (never produced: no CRL checks here) */
    SHIM_ERR_CRL_MISSING = 5,       /* CrlMissing (never produced) */
    SHIM_ERR_SERVER_NAME = 6,       /* ServerNameError: name / IP does not match the certificate */
    SHIM_ERR_UNKNOWN = 100,
    SHIM_ERR_INVALID_ARGUMENT = 101,
    SHIM_ERR_UNSUPPORTED = 102,     /* tunnel, DTLS, QUIC, SPA: not in this stand-in */
    SHIM_ERR_CONNECT_FAILED = 103,  /* resolve / TCP connect failed */
    SHIM_ERR_TIMEOUT = 104,
    SHIM_ERR_CONNECTION_CLOSED = 105, /* peer closed the connection */
    SHIM_ERR_TLS = 106              /* TLS handshake / record error, not a certificate */
};

typedef struct {
    int32_t code;
    int32_t sslError;
    char message[256];
} VpnDriverError;

/* Layouts as in SslWrapper.cs (C# bool in a struct marshals as 4-byte BOOL). */
typedef struct {
    const char *id, *hostname, *ip;
    int32_t port, timeout;
    int32_t tunnel, dtls, quic, no_crl;
    const char *p12, *ca, *realip, *clientVersion, *connectionBrokers;
} ConnectArgs;

typedef struct {
    const char *mode, *name, *key;
} SpaArgs;

typedef void (*shim_log_cb)(const char *);

#define MAX_CONN 256

typedef struct {
    int used;
    int closing;
    int refs;
    int fd;
    SSL_CTX *ctx;
    SSL *ssl;
    VpnDriverError last;
} Conn;

static Conn g_conns[MAX_CONN];
static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static shim_log_cb g_log_cb;
static int g_log_level = -1;

static void shim_log(int level, const char *fmt, ...)
{
    char buf[512];
    shim_log_cb cb = g_log_cb;
    va_list ap;
    if (!cb || g_log_level < 0 || level > g_log_level)
        return;
    va_start(ap, fmt);
    vsnprintf(buf, sizeof buf, fmt, ap);
    va_end(ap);
    cb(buf);
}

static void set_err(VpnDriverError *e, int code, int ssl_error, const char *fmt, ...)
{
    va_list ap;
    if (!e)
        return;
    e->code = code;
    e->sslError = ssl_error;
    va_start(ap, fmt);
    vsnprintf(e->message, sizeof e->message, fmt, ap);
    va_end(ap);
    shim_log(1, "shim error %d: %s", code, e->message);
}

static char *xstrdup(const char *s)
{
    size_t n = strlen(s) + 1;
    char *p = malloc(n);
    if (p)
        memcpy(p, s, n);
    return p;
}

static int nonempty(const char *s) { return s && *s; }

static int64_t now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (int64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

/* Waits until fd is readable (want_write=0) or writable; 1 ready, 0 timeout, -1 error. */
static int wait_fd(int fd, int want_write, int64_t deadline)
{
    for (;;) {
        int64_t left = deadline - now_ms();
        struct pollfd p = { fd, want_write ? POLLOUT : POLLIN, 0 };
        int r;
        if (left <= 0)
            return 0;
        r = poll(&p, 1, left > 1000000 ? 1000000 : (int)left);
        if (r < 0 && errno == EINTR)
            continue;
        if (r < 0)
            return -1;
        if (r == 0)
            return 0;
        return 1;
    }
}

static int is_ip_literal(const char *s)
{
    unsigned char buf[16];
    return inet_pton(AF_INET, s, buf) == 1 || inet_pton(AF_INET6, s, buf) == 1;
}

static int tcp_connect(const char *host, int port, const char *src, int64_t deadline, VpnDriverError *err)
{
    struct addrinfo hints, *res = NULL, *ai;
    char portstr[16];
    int fd = -1, rc, last_errno = 0;

    memset(&hints, 0, sizeof hints);
    hints.ai_family = AF_UNSPEC;
    hints.ai_socktype = SOCK_STREAM;
    snprintf(portstr, sizeof portstr, "%d", port);
    rc = getaddrinfo(host, portstr, &hints, &res);
    if (rc != 0) {
        set_err(err, SHIM_ERR_CONNECT_FAILED, rc, "cannot resolve '%s': %s", host, gai_strerror(rc));
        return -1;
    }
    for (ai = res; ai; ai = ai->ai_next) {
        fd = socket(ai->ai_family, ai->ai_socktype | SOCK_CLOEXEC, ai->ai_protocol);
        if (fd < 0) {
            last_errno = errno;
            continue;
        }
        if (nonempty(src)) {
            struct addrinfo sh, *sres = NULL;
            memset(&sh, 0, sizeof sh);
            sh.ai_family = ai->ai_family;
            sh.ai_socktype = SOCK_STREAM;
            sh.ai_flags = AI_NUMERICHOST | AI_PASSIVE;
            if (getaddrinfo(src, NULL, &sh, &sres) != 0 || bind(fd, sres->ai_addr, sres->ai_addrlen) != 0) {
                last_errno = errno;
                if (sres)
                    freeaddrinfo(sres);
                close(fd);
                fd = -1;
                continue;
            }
            freeaddrinfo(sres);
        }
        fcntl(fd, F_SETFL, fcntl(fd, F_GETFL) | O_NONBLOCK);
        if (connect(fd, ai->ai_addr, ai->ai_addrlen) == 0)
            break;
        if (errno == EINPROGRESS) {
            int w = wait_fd(fd, 1, deadline), soerr = 0;
            socklen_t sl = sizeof soerr;
            if (w == 1 && getsockopt(fd, SOL_SOCKET, SO_ERROR, &soerr, &sl) == 0 && soerr == 0)
                break;
            last_errno = w == 0 ? ETIMEDOUT : soerr ? soerr : errno;
        } else {
            last_errno = errno;
        }
        close(fd);
        fd = -1;
    }
    freeaddrinfo(res);
    if (fd < 0) {
        set_err(err, last_errno == ETIMEDOUT ? SHIM_ERR_TIMEOUT : SHIM_ERR_CONNECT_FAILED, last_errno,
                "cannot connect to %s:%d: %s", host, port, strerror(last_errno));
    }
    return fd;
}

static int load_ca(SSL_CTX *ctx, const char *pem)
{
    BIO *bio = BIO_new_mem_buf(pem, -1);
    X509_STORE *store = SSL_CTX_get_cert_store(ctx);
    X509 *x;
    int n = 0;
    while ((x = PEM_read_bio_X509(bio, NULL, NULL, NULL)) != NULL) {
        if (X509_STORE_add_cert(store, x) == 1)
            n++;
        X509_free(x);
    }
    ERR_clear_error();
    BIO_free(bio);
    return n;
}

/* Decodes standard base64 (newlines allowed); returns malloc'd buffer. */
static unsigned char *b64_decode(const char *in, int *outlen)
{
    size_t n = strlen(in);
    unsigned char *out = malloc(n + 3);
    EVP_ENCODE_CTX *c = EVP_ENCODE_CTX_new();
    int len = 0, fin = 0;
    EVP_DecodeInit(c);
    if (!out || EVP_DecodeUpdate(c, out, &len, (const unsigned char *)in, (int)n) < 0 ||
        EVP_DecodeFinal(c, out + len, &fin) < 0) {
        EVP_ENCODE_CTX_free(c);
        free(out);
        return NULL;
    }
    EVP_ENCODE_CTX_free(c);
    *outlen = len + fin;
    return out;
}

static int use_p12(SSL_CTX *ctx, const char *b64, VpnDriverError *err)
{
    int derlen = 0, ok = 0;
    unsigned char *der = b64_decode(b64, &derlen);
    const unsigned char *p = der;
    PKCS12 *p12 = der ? d2i_PKCS12(NULL, &p, derlen) : NULL;
    EVP_PKEY *key = NULL;
    X509 *cert = NULL;
    if (p12 && (PKCS12_parse(p12, "", &key, &cert, NULL) == 1 || PKCS12_parse(p12, NULL, &key, &cert, NULL) == 1) &&
        key && cert && SSL_CTX_use_certificate(ctx, cert) == 1 && SSL_CTX_use_PrivateKey(ctx, key) == 1)
        ok = 1;
    if (!ok)
        set_err(err, SHIM_ERR_BAD_CLIENT_CERT, 0, "client p12 cannot be used");
    EVP_PKEY_free(key);
    X509_free(cert);
    PKCS12_free(p12);
    free(der);
    ERR_clear_error();
    return ok;
}

/* 1 if the error is a TLS alert by which the server refuses our client certificate. */
static int client_cert_refused(unsigned long e)
{
    int r = ERR_GET_REASON(e);
    return e && ERR_GET_LIB(e) == ERR_LIB_SSL &&
           (r == SSL_R_SSLV3_ALERT_BAD_CERTIFICATE || r == SSL_R_TLSV13_ALERT_CERTIFICATE_REQUIRED ||
            r == SSL_R_SSLV3_ALERT_CERTIFICATE_UNKNOWN || r == SSL_R_TLSV1_ALERT_UNKNOWN_CA ||
            r == SSL_R_SSLV3_ALERT_CERTIFICATE_EXPIRED || r == SSL_R_SSLV3_ALERT_CERTIFICATE_REVOKED);
}

static void map_handshake_error(SSL *ssl, int ssl_error, int timed_out, VpnDriverError *err)
{
    long vr = SSL_get_verify_result(ssl);
    unsigned long e = ERR_peek_last_error();
    char ebuf[160] = "";
    if (e)
        ERR_error_string_n(e, ebuf, sizeof ebuf);

    if (timed_out) {
        set_err(err, SHIM_ERR_TIMEOUT, 0, "TLS handshake timed out");
    } else if (vr != X509_V_OK) {
        const char *vs = X509_verify_cert_error_string(vr);
        switch (vr) {
        case X509_V_ERR_HOSTNAME_MISMATCH:
        case X509_V_ERR_IP_ADDRESS_MISMATCH:
            set_err(err, SHIM_ERR_SERVER_NAME, (int)vr, "server name mismatch: %s", vs);
            break;
        case X509_V_ERR_CERT_HAS_EXPIRED:
        case X509_V_ERR_CERT_NOT_YET_VALID:
        case X509_V_ERR_INVALID_PURPOSE:
        case X509_V_ERR_KEYUSAGE_NO_DIGITAL_SIGNATURE:
            set_err(err, SHIM_ERR_BAD_SERVER_CERT, (int)vr, "bad server certificate: %s", vs);
            break;
        default:
            /* unable to get issuer, self-signed, signature failure, ...: not trusted by the CA */
            set_err(err, SHIM_ERR_BAD_CA, (int)vr, "server certificate not trusted by CA: %s", vs);
        }
    } else if (client_cert_refused(e)) {
        set_err(err, SHIM_ERR_BAD_CLIENT_CERT, ssl_error, "server refused the client certificate: %s", ebuf);
    } else if (ssl_error == SSL_ERROR_ZERO_RETURN || (ssl_error == SSL_ERROR_SYSCALL && !e)) {
        set_err(err, SHIM_ERR_CONNECTION_CLOSED, ssl_error, "connection closed during TLS handshake");
    } else {
        set_err(err, SHIM_ERR_TLS, ssl_error, "TLS handshake failed: %s", ebuf[0] ? ebuf : "unknown");
    }
    ERR_clear_error();
}

uint32_t shim_connect(ConnectArgs *a, SpaArgs *spa, VpnDriverError *err)
{
    int timeout_s, fd = -1, i, slot = -1;
    int64_t deadline;
    const char *peer;
    SSL_CTX *ctx = NULL;
    SSL *ssl = NULL;

    if (err)
        memset(err, 0, sizeof *err);
    if (!a || !nonempty(a->ip) || a->port <= 0 || a->port > 65535) {
        set_err(err, SHIM_ERR_INVALID_ARGUMENT, 0, "missing ip or bad port");
        return 0;
    }
    if (a->tunnel || a->dtls || a->quic) {
        set_err(err, SHIM_ERR_UNSUPPORTED, 0, "tunnel/DTLS/QUIC not implemented in this stand-in shim");
        return 0;
    }
    if (spa && nonempty(spa->key) && !(nonempty(spa->mode) && strcmp(spa->mode, "none") == 0)) {
        set_err(err, SHIM_ERR_UNSUPPORTED, 0, "SPA (key name '%s') not implemented in this stand-in shim",
                spa->name ? spa->name : "");
        return 0;
    }
    timeout_s = a->timeout > 0 ? a->timeout : 10;
    deadline = now_ms() + (int64_t)timeout_s * 1000;
    peer = nonempty(a->hostname) ? a->hostname : a->ip;
    shim_log(1, "connecting to %s:%d (name '%s', %s)", a->ip, a->port, peer, a->ca ? "verified" : "unverified");

    fd = tcp_connect(a->ip, a->port, a->realip, deadline, err);
    if (fd < 0)
        return 0;

    ctx = SSL_CTX_new(TLS_client_method());
    if (!ctx) {
        set_err(err, SHIM_ERR_UNKNOWN, 0, "SSL_CTX_new failed");
        goto fail;
    }
    SSL_CTX_set_min_proto_version(ctx, TLS1_2_VERSION);
    if (a->ca) {
        if (load_ca(ctx, a->ca) == 0) {
            set_err(err, SHIM_ERR_BAD_CA, 0, "CA certificate PEM cannot be parsed");
            goto fail;
        }
        SSL_CTX_set_verify(ctx, SSL_VERIFY_PEER, NULL);
    } else {
        SSL_CTX_set_verify(ctx, SSL_VERIFY_NONE, NULL);
    }
    if (nonempty(a->p12) && !use_p12(ctx, a->p12, err))
        goto fail;

    ssl = SSL_new(ctx);
    SSL_set_fd(ssl, fd);
    if (!is_ip_literal(peer))
        SSL_set_tlsext_host_name(ssl, peer);
    if (a->ca) {
        if (is_ip_literal(peer))
            X509_VERIFY_PARAM_set1_ip_asc(SSL_get0_param(ssl), peer);
        else
            SSL_set1_host(ssl, peer);
    }

    for (;;) {
        int r = SSL_connect(ssl), se, w;
        if (r == 1)
            break;
        se = SSL_get_error(ssl, r);
        if (se == SSL_ERROR_WANT_READ || se == SSL_ERROR_WANT_WRITE) {
            w = wait_fd(fd, se == SSL_ERROR_WANT_WRITE, deadline);
            if (w == 1)
                continue;
            map_handshake_error(ssl, se, w == 0, err);
            goto fail;
        }
        map_handshake_error(ssl, se, 0, err);
        goto fail;
    }

    pthread_mutex_lock(&g_lock);
    for (i = 0; i < MAX_CONN; i++) {
        if (!g_conns[i].used) {
            slot = i;
            memset(&g_conns[i], 0, sizeof g_conns[i]);
            g_conns[i].used = 1;
            g_conns[i].fd = fd;
            g_conns[i].ctx = ctx;
            g_conns[i].ssl = ssl;
            break;
        }
    }
    pthread_mutex_unlock(&g_lock);
    if (slot < 0) {
        set_err(err, SHIM_ERR_UNKNOWN, 0, "too many connections");
        goto fail;
    }
    shim_log(1, "connected to %s:%d with %s, handle %d", a->ip, a->port, SSL_get_version(ssl), slot + 1);
    return (uint32_t)(slot + 1);

fail:
    SSL_free(ssl);
    SSL_CTX_free(ctx);
    if (fd >= 0)
        close(fd);
    return 0;
}

static Conn *acquire(uint32_t h)
{
    Conn *c = NULL;
    pthread_mutex_lock(&g_lock);
    if (h >= 1 && h <= MAX_CONN && g_conns[h - 1].used && !g_conns[h - 1].closing) {
        c = &g_conns[h - 1];
        c->refs++;
    }
    pthread_mutex_unlock(&g_lock);
    return c;
}

static void release_locked(Conn *c)
{
    if (c->closing && c->refs == 0) {
        SSL_free(c->ssl);
        SSL_CTX_free(c->ctx);
        close(c->fd);
        memset(c, 0, sizeof *c);
    }
}

static void release(Conn *c)
{
    pthread_mutex_lock(&g_lock);
    c->refs--;
    release_locked(c);
    pthread_mutex_unlock(&g_lock);
}

/* Sets the error of an I/O call that failed with SSL_get_error() == se. */
static void io_error(Conn *c, int se, int timed_out, const char *what)
{
    unsigned long e = ERR_peek_last_error();
    char ebuf[160] = "";
    if (e)
        ERR_error_string_n(e, ebuf, sizeof ebuf);
    if (timed_out)
        set_err(&c->last, SHIM_ERR_TIMEOUT, 0, "%s timed out", what);
    else if (se == SSL_ERROR_ZERO_RETURN || (se == SSL_ERROR_SYSCALL && !e))
        set_err(&c->last, SHIM_ERR_CONNECTION_CLOSED, se, "%s: connection closed by peer", what);
    else if (client_cert_refused(e)) /* TLS 1.3: the server's verdict arrives after the handshake */
        set_err(&c->last, SHIM_ERR_BAD_CLIENT_CERT, se, "%s: server refused the client certificate: %s", what, ebuf);
    else
        set_err(&c->last, SHIM_ERR_TLS, se, "%s failed: %s", what, ebuf[0] ? ebuf : strerror(errno));
    ERR_clear_error();
}

int shim_read(uint32_t h, uint8_t *buf, int len, int timeout)
{
    Conn *c = acquire(h);
    int64_t deadline = now_ms() + (int64_t)(timeout > 0 ? timeout : 10) * 1000;
    int r = -1;
    if (!c)
        return -1;
    if (!buf || len <= 0) {
        set_err(&c->last, SHIM_ERR_INVALID_ARGUMENT, 0, "read: bad buffer");
        release(c);
        return -1;
    }
    for (;;) {
        int se, w;
        r = SSL_read(c->ssl, buf, len);
        if (r > 0)
            break;
        se = SSL_get_error(c->ssl, r);
        if (se == SSL_ERROR_WANT_READ || se == SSL_ERROR_WANT_WRITE) {
            w = wait_fd(c->fd, se == SSL_ERROR_WANT_WRITE, deadline);
            if (w == 1)
                continue;
            io_error(c, se, w == 0, "read");
        } else {
            io_error(c, se, 0, "read");
        }
        r = se == SSL_ERROR_ZERO_RETURN ? 0 : -1;
        break;
    }
    release(c);
    return r;
}

int shim_write(uint32_t h, uint8_t *buf, int len, int timeout)
{
    Conn *c = acquire(h);
    int64_t deadline = now_ms() + (int64_t)(timeout > 0 ? timeout : 10) * 1000;
    int done = 0;
    if (!c)
        return -1;
    if (!buf || len < 0) {
        set_err(&c->last, SHIM_ERR_INVALID_ARGUMENT, 0, "write: bad buffer");
        release(c);
        return -1;
    }
    while (done < len) {
        int r = SSL_write(c->ssl, buf + done, len - done), se, w;
        if (r > 0) {
            done += r;
            continue;
        }
        se = SSL_get_error(c->ssl, r);
        if (se == SSL_ERROR_WANT_READ || se == SSL_ERROR_WANT_WRITE) {
            w = wait_fd(c->fd, se == SSL_ERROR_WANT_WRITE, deadline);
            if (w == 1)
                continue;
            io_error(c, se, w == 0, "write");
        } else {
            io_error(c, se, 0, "write");
        }
        if (done == 0)
            done = -1;
        break;
    }
    release(c);
    return done;
}

void shim_get_last_error(uint32_t h, VpnDriverError *out)
{
    Conn *c;
    if (!out)
        return;
    memset(out, 0, sizeof *out);
    c = acquire(h);
    if (!c) {
        out->code = SHIM_ERR_INVALID_ARGUMENT;
        snprintf(out->message, sizeof out->message, "unknown or closed handle %u", h);
        return;
    }
    pthread_mutex_lock(&g_lock);
    *out = c->last;
    pthread_mutex_unlock(&g_lock);
    release(c);
}

void shim_disconnect(uint32_t h)
{
    Conn *c;
    pthread_mutex_lock(&g_lock);
    if (h >= 1 && h <= MAX_CONN && g_conns[h - 1].used && !g_conns[h - 1].closing) {
        c = &g_conns[h - 1];
        c->closing = 1;
        if (c->refs == 0)
            SSL_shutdown(c->ssl); /* best effort close_notify; non-blocking */
        shutdown(c->fd, SHUT_RDWR); /* wakes a read/write blocked in another thread */
        release_locked(c);
        shim_log(1, "disconnected handle %u", h);
    }
    pthread_mutex_unlock(&g_lock);
}

char *shim_get_ssl_version(void)
{
    char buf[160];
    snprintf(buf, sizeof buf, "shim stand-in over %s", OpenSSL_version(OPENSSL_VERSION));
    return xstrdup(buf);
}

void shim_set_log_callback(shim_log_cb cb, int level)
{
    g_log_cb = cb;
    g_log_level = level;
    shim_log(2, "shim log level %d", level);
}

int shim_mum_enable(void)
{
    return -2; /* ShimMumResult.NO_DLL: no multi-user filter on this platform */
}

char *shim_rsa_keygen(int bits)
{
    EVP_PKEY *pkey;
    BIO *bio;
    BUF_MEM *mem;
    char *out = NULL;
    if (bits < 1024 || bits > 8192)
        return NULL;
    pkey = EVP_RSA_gen((unsigned int)bits);
    if (!pkey)
        return NULL;
    bio = BIO_new(BIO_s_mem());
    if (PEM_write_bio_PrivateKey(bio, pkey, NULL, NULL, 0, NULL, NULL) == 1) {
        BIO_get_mem_ptr(bio, &mem);
        out = malloc(mem->length + 1);
        if (out) {
            memcpy(out, mem->data, mem->length);
            out[mem->length] = 0;
        }
    }
    BIO_free(bio);
    EVP_PKEY_free(pkey);
    return out;
}

char *shim_pkcs12_create(const char *cert_pem, const char *key_pem)
{
    BIO *cb, *kb;
    X509 *cert = NULL;
    EVP_PKEY *key = NULL;
    PKCS12 *p12 = NULL;
    unsigned char *der = NULL;
    char *out = NULL;
    int derlen;

    if (!cert_pem || !key_pem)
        return NULL;
    cb = BIO_new_mem_buf(cert_pem, -1);
    kb = BIO_new_mem_buf(key_pem, -1);
    cert = PEM_read_bio_X509(cb, NULL, NULL, NULL);
    key = PEM_read_bio_PrivateKey(kb, NULL, NULL, NULL);
    if (cert && key && X509_check_private_key(cert, key) == 1)
        p12 = PKCS12_create("", NULL, key, cert, NULL, 0, 0, 0, 0, 0);
    if (p12 && (derlen = i2d_PKCS12(p12, &der)) > 0) {
        out = malloc(4 * ((derlen + 2) / 3) + 1);
        if (out)
            EVP_EncodeBlock((unsigned char *)out, der, derlen);
    }
    OPENSSL_free(der);
    PKCS12_free(p12);
    EVP_PKEY_free(key);
    X509_free(cert);
    BIO_free(cb);
    BIO_free(kb);
    ERR_clear_error();
    return out;
}
