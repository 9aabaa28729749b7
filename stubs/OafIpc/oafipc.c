/* Stand-in for the native OafIpc plug-in (libOafIpc.so) that OafIpcPlugin imports: one global
 * client connection to the OAF helper over the Unix socket named by OAF_IPC_SOCKET. Messages are
 * UTF-8 JSON, each ended by a NUL byte. Replies go back to Mono as BSTRs (4-byte byte length, then
 * UTF-16LE), which Mono frees as free(ptr - 4). */
#define _GNU_SOURCE
#include <errno.h>
#include <iconv.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

enum { REPLY_ERROR = -1, REPLY_EMPTY = 0, REPLY_MESSAGE = 1, REPLY_CONNECTION_CLOSE = 2 };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int fd = -1;
static int connected;
static int peer_closed;
static char *buf;
static size_t buf_len, buf_cap;

static void close_socket(void)
{
    if (fd >= 0) {
        shutdown(fd, SHUT_RDWR);
        close(fd);
        fd = -1;
    }
    connected = 0;
}

int OafIpc_Connect(void)
{
    const char *path = getenv("OAF_IPC_SOCKET");
    struct sockaddr_un addr;
    int s, ok = 0;

    pthread_mutex_lock(&lock);
    if (connected) {
        pthread_mutex_unlock(&lock);
        return 1;
    }
    close_socket();
    buf_len = 0;
    peer_closed = 0;
    if (path && strlen(path) < sizeof(addr.sun_path)) {
        memset(&addr, 0, sizeof(addr));
        addr.sun_family = AF_UNIX;
        strcpy(addr.sun_path, path);
        s = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
        if (s >= 0 && connect(s, (struct sockaddr *) &addr, sizeof(addr)) == 0) {
            fd = s;
            connected = 1;
            ok = 1;
        } else if (s >= 0) {
            close(s);
        }
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int OafIpc_ConnectLoosePerms(void)
{
    return OafIpc_Connect();
}

void OafIpc_Disconnect(void)
{
    pthread_mutex_lock(&lock);
    close_socket();
    pthread_mutex_unlock(&lock);
}

void OafIpc_Destroy(void)
{
    pthread_mutex_lock(&lock);
    close_socket();
    free(buf);
    buf = NULL;
    buf_len = buf_cap = 0;
    peer_closed = 0;
    pthread_mutex_unlock(&lock);
}

int OafIpc_IsConnected(void)
{
    int result;
    pthread_mutex_lock(&lock);
    result = connected;
    pthread_mutex_unlock(&lock);
    return result;
}

void OafIpc_Send(const char *message)
{
    size_t len = strlen(message) + 1, sent = 0;
    ssize_t n;

    pthread_mutex_lock(&lock);
    while (connected && !peer_closed && sent < len) {
        n = send(fd, message + sent, len - sent, MSG_NOSIGNAL);
        if (n < 0 && errno == EINTR)
            continue;
        if (n < 0) {
            peer_closed = 1;
            break;
        }
        sent += (size_t) n;
    }
    pthread_mutex_unlock(&lock);
}

/* Reads whatever the socket holds without blocking; returns -1 on a read error. */
static int fill_buffer(void)
{
    ssize_t n;
    char *grown;

    while (!peer_closed) {
        if (buf_cap - buf_len < 4096) {
            grown = realloc(buf, buf_cap * 2 + 4096);
            if (!grown)
                return -1;
            buf = grown;
            buf_cap = buf_cap * 2 + 4096;
        }
        n = recv(fd, buf + buf_len, buf_cap - buf_len, MSG_DONTWAIT);
        if (n > 0) {
            buf_len += (size_t) n;
        } else if (n == 0 || errno == ECONNRESET || errno == EPIPE) {
            peer_closed = 1;
        } else if (errno == EAGAIN || errno == EWOULDBLOCK) {
            return 0;
        } else if (errno != EINTR) {
            return -1;
        }
    }
    return 0;
}

static uint16_t *to_bstr(const char *text, size_t len)
{
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    size_t out_cap = len * 2, in_left = len, out_left = out_cap;
    char *block, *in = (char *) text, *out;

    if (cd == (iconv_t) -1)
        return NULL;
    block = malloc(4 + out_cap + 2);
    if (!block) {
        iconv_close(cd);
        return NULL;
    }
    out = block + 4;
    if (iconv(cd, &in, &in_left, &out, &out_left) == (size_t) -1) {
        iconv_close(cd);
        free(block);
        return NULL;
    }
    iconv_close(cd);
    *(uint32_t *) block = (uint32_t) (out_cap - out_left);
    out[0] = out[1] = 0;
    return (uint16_t *) (block + 4);
}

int OafIpc_GetReply(uint16_t **message, int *code)
{
    char *end;
    size_t len;
    int result = REPLY_EMPTY;

    *message = NULL;
    *code = 0;
    pthread_mutex_lock(&lock);
    if (!connected) {
        pthread_mutex_unlock(&lock);
        return REPLY_EMPTY;
    }
    if (fill_buffer() < 0) {
        *code = errno;
        pthread_mutex_unlock(&lock);
        return REPLY_ERROR;
    }
    end = buf_len ? memchr(buf, '\0', buf_len) : NULL;
    if (end) {
        len = (size_t) (end - buf);
        *message = to_bstr(buf, len);
        memmove(buf, end + 1, buf_len - len - 1);
        buf_len -= len + 1;
        result = *message ? REPLY_MESSAGE : REPLY_ERROR;
    } else if (peer_closed) {
        close_socket();
        result = REPLY_CONNECTION_CLOSE;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int OafIpc_GetServerProcessId(void)
{
    struct ucred cred;
    socklen_t len = sizeof(cred);
    int pid = 0;

    pthread_mutex_lock(&lock);
    if (connected && getsockopt(fd, SOL_SOCKET, SO_PEERCRED, &cred, &len) == 0)
        pid = cred.pid;
    pthread_mutex_unlock(&lock);
    return pid;
}
