/*
 * Stand-in for libSfIpc.dll, the native IPC library through which the engine (007's LibSfIpc,
 * 011's MeldaRixInterprocessLibrary) serves shell integrations, on Linux: only the functions
 * those files declare. Mono loads it through the <dllmap> in JalvaRa.dll.config.
 *
 * - Handles are ints, made by SfIpcCreate (or by SfIpcAccept for a connection) and never reused.
 * - An endpoint is a Unix domain socket named after the bound name in the user's folder
 *   $HOME/.sfipc (mode 0700). The name decoration (per session on Windows) adds nothing to a
 *   folder that is the user's already; the security descriptor (SDDL) is taken and the socket file
 *   is given what a Unix socket allows of it: read/write for its owner alone.
 * - Send and receive move whole messages, each preceded by its length (32 bits, host order); a
 *   received message is a malloc'ed buffer released by SfIpcReleaseMemory.
 * - Destroying a handle wakes a call blocked on it (accept, receive), which returns
 *   IpcCancelled; the handle is closed when the last such call has returned.
 * - The identity token of a connection is the peer's credentials (struct ucred: pid, uid, gid),
 *   valid while the handle lives.
 * Results are the SfResult codes the callers compare against: 0 for success.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <unistd.h>

#define SF_OK 0u
#define SF_NO_MEMORY 0xA0000002u
#define SF_NULL_POINTER 0xA0000003u
#define SF_IPC_CANCELLED 0xA0000008u
#define SF_IPC_NOT_FOUND 0xA0000009u
#define SF_IPC_NAME_TOO_LONG 0xA000000Au
#define SF_IPC_ENDED 0xA000000Cu
#define SF_FAILURE 0xA0000063u
#define SF_INVALID_HANDLE 0xA000006Bu
#define SF_BROKEN_PIPE 0xA100006Du /* SFError_WindowsBase + ERROR_BROKEN_PIPE */

#define MAX_HANDLES 256

typedef struct {
    int id;         /* 0: free slot */
    int fd;         /* -1 until bound, connected or accepted */
    int calls;      /* calls in progress on the handle */
    int destroyed;
    char *path;     /* socket file of a bound endpoint */
    struct ucred peer;
} Handle;

static pthread_mutex_t handles_lock = PTHREAD_MUTEX_INITIALIZER;
static Handle handles[MAX_HANDLES];
static int next_id = 1;

static void free_handle(Handle *h)
{
    if (h->fd >= 0)
        close(h->fd);
    if (h->path) {
        unlink(h->path);
        free(h->path);
    }
    memset(h, 0, sizeof *h);
}

/* The live handle with this id, held until release(). */
static Handle *acquire(int id)
{
    Handle *found = NULL;
    pthread_mutex_lock(&handles_lock);
    for (int i = 0; i < MAX_HANDLES; i++)
        if (id && handles[i].id == id && !handles[i].destroyed) {
            found = &handles[i];
            found->calls++;
            break;
        }
    pthread_mutex_unlock(&handles_lock);
    return found;
}

static void release(Handle *h)
{
    pthread_mutex_lock(&handles_lock);
    if (--h->calls == 0 && h->destroyed)
        free_handle(h);
    pthread_mutex_unlock(&handles_lock);
}

static unsigned int new_handle(int fd, int *id)
{
    unsigned int result = SF_NO_MEMORY;
    pthread_mutex_lock(&handles_lock);
    for (int i = 0; i < MAX_HANDLES; i++)
        if (!handles[i].id) {
            handles[i].id = *id = next_id++;
            handles[i].fd = fd;
            result = SF_OK;
            break;
        }
    pthread_mutex_unlock(&handles_lock);
    return result;
}

/* The result of a failed call: a destroyed handle means the call was cancelled. */
static unsigned int failure(Handle *h, unsigned int result)
{
    return h->destroyed ? SF_IPC_CANCELLED : result;
}

/* The socket address of a name: $HOME/.sfipc/<name>; the folder is made when make_folder is set. */
static unsigned int endpoint(const unsigned char *name, struct sockaddr_un *address, int make_folder)
{
    if (!name)
        return SF_NULL_POINTER;
    const char *home = getenv("HOME");
    char folder[sizeof address->sun_path];
    if (snprintf(folder, sizeof folder, "%s/.sfipc", home ? home : "/tmp") >= (int)sizeof folder)
        return SF_IPC_NAME_TOO_LONG;
    if (make_folder && mkdir(folder, 0700) && errno != EEXIST)
        return SF_FAILURE;
    memset(address, 0, sizeof *address);
    address->sun_family = AF_UNIX;
    if (snprintf(address->sun_path, sizeof address->sun_path, "%s/%s", folder, (const char *)name) >= (int)sizeof address->sun_path)
        return SF_IPC_NAME_TOO_LONG;
    return SF_OK;
}

/* The library keeps no state beyond its handles: there is nothing to set up or tear down. */
unsigned int SfIpcInitialize(void)
{
    return SF_OK;
}

unsigned int SfIpcUninitialize(void)
{
    return SF_OK;
}

unsigned int SfIpcCreate(int *handle)
{
    if (!handle)
        return SF_NULL_POINTER;
    return new_handle(-1, handle);
}

/* The address of name and the handle, held, for a bind (which makes the folder) or a connect. */
static unsigned int unused_handle(int handle, const unsigned char *name, int binding, struct sockaddr_un *address, Handle **h)
{
    unsigned int result = endpoint(name, address, binding);
    if (result != SF_OK)
        return result;
    if (!(*h = acquire(handle)))
        return SF_INVALID_HANDLE;
    if ((*h)->fd >= 0) {
        release(*h);
        return SF_FAILURE;
    }
    return SF_OK;
}

unsigned int SfIpcBind3(int handle, const unsigned char *ipc_name, unsigned char ipc_name_decoration, const unsigned char *sd_sddl)
{
    (void)ipc_name_decoration;
    (void)sd_sddl;
    struct sockaddr_un address;
    Handle *h;
    unsigned int result = unused_handle(handle, ipc_name, 1, &address, &h);
    if (result != SF_OK)
        return result;
    int fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
    /* A socket file left by an ended server is replaced. */
    unlink(address.sun_path);
    if (fd < 0 || bind(fd, (struct sockaddr *)&address, sizeof address) || chmod(address.sun_path, 0600)) {
        if (fd >= 0)
            close(fd);
        result = SF_FAILURE;
    } else {
        h->fd = fd;
        h->path = strdup(address.sun_path);
    }
    release(h);
    return result;
}

unsigned int SfIpcBind2(int handle, const unsigned char *ipc_name, unsigned char ipc_name_decoration)
{
    return SfIpcBind3(handle, ipc_name, ipc_name_decoration, NULL);
}

unsigned int SfIpcBind(int handle, const unsigned char *ipc_name)
{
    return SfIpcBind3(handle, ipc_name, 0, NULL);
}

unsigned int SfIpcListen(int handle)
{
    Handle *h = acquire(handle);
    if (!h)
        return SF_INVALID_HANDLE;
    unsigned int result = h->path && !listen(h->fd, SOMAXCONN) ? SF_OK : SF_FAILURE;
    release(h);
    return result;
}

unsigned int SfIpcAccept(int server_handle, int *client_handle)
{
    if (!client_handle)
        return SF_NULL_POINTER;
    Handle *h = acquire(server_handle);
    if (!h)
        return SF_INVALID_HANDLE;
    int fd;
    do
        fd = accept4(h->fd, NULL, NULL, SOCK_CLOEXEC);
    while (fd < 0 && errno == EINTR && !h->destroyed);
    unsigned int result = fd < 0 ? failure(h, SF_FAILURE) : SF_OK;
    if (fd >= 0 && h->destroyed) {
        close(fd);
        result = SF_IPC_CANCELLED;
    }
    release(h);
    if (result == SF_OK && (result = new_handle(fd, client_handle)) != SF_OK)
        close(fd);
    return result;
}

unsigned int SfIpcConnect(int handle, const unsigned char *ipc_name)
{
    struct sockaddr_un address;
    Handle *h;
    unsigned int result = unused_handle(handle, ipc_name, 0, &address, &h);
    if (result != SF_OK)
        return result;
    int fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
    if (fd < 0) {
        result = SF_FAILURE;
    } else if (connect(fd, (struct sockaddr *)&address, sizeof address)) {
        result = errno == ENOENT || errno == ECONNREFUSED ? SF_IPC_NOT_FOUND : SF_FAILURE;
        close(fd);
    } else {
        h->fd = fd;
    }
    release(h);
    return result;
}

/* Moves all length bytes; 0 on success, else the errno (0 from a peer that has closed: -1). */
static int transfer(Handle *h, void *buffer, size_t length, int sending)
{
    char *at = buffer;
    while (length) {
        ssize_t done = sending ? send(h->fd, at, length, MSG_NOSIGNAL) : recv(h->fd, at, length, 0);
        if (done < 0 && errno == EINTR && !h->destroyed)
            continue;
        if (done <= 0)
            return done < 0 ? errno : -1;
        at += done;
        length -= (size_t)done;
    }
    return 0;
}

unsigned int SfIpcSend(int handle, const unsigned char *buffer, int length)
{
    if (!buffer && length)
        return SF_NULL_POINTER;
    Handle *h = acquire(handle);
    if (!h)
        return SF_INVALID_HANDLE;
    uint32_t size = (uint32_t)length;
    unsigned int result = SF_OK;
    if (h->fd < 0 || h->path)
        result = SF_INVALID_HANDLE;
    else if (transfer(h, &size, sizeof size, 1) || transfer(h, (void *)buffer, size, 1))
        result = failure(h, SF_BROKEN_PIPE);
    release(h);
    return result;
}

unsigned int SfIpcReceive(int handle, unsigned char **buffer, int *length)
{
    if (!buffer || !length)
        return SF_NULL_POINTER;
    *buffer = NULL;
    *length = 0;
    Handle *h = acquire(handle);
    if (!h)
        return SF_INVALID_HANDLE;
    uint32_t size = 0;
    unsigned int result = SF_OK;
    int error;
    unsigned char *data = NULL;
    if (h->fd < 0 || h->path) {
        result = SF_INVALID_HANDLE;
    } else if ((error = transfer(h, &size, sizeof size, 0))) {
        /* The peer closed the connection between messages: the conversation has ended. */
        result = failure(h, error == -1 || error == ECONNRESET ? SF_IPC_ENDED : SF_FAILURE);
    } else if (!(data = malloc(size ? size : 1))) {
        result = SF_NO_MEMORY;
    } else if (transfer(h, data, size, 0)) {
        free(data);
        result = failure(h, SF_BROKEN_PIPE);
    } else {
        *buffer = data;
        *length = (int)size;
    }
    release(h);
    return result;
}

unsigned int SfIpcReleaseMemory(void *buffer)
{
    free(buffer);
    return SF_OK;
}

unsigned int SfIpcDestroy(int handle)
{
    unsigned int result = SF_INVALID_HANDLE;
    pthread_mutex_lock(&handles_lock);
    for (int i = 0; i < MAX_HANDLES; i++) {
        Handle *h = &handles[i];
        if (handle && h->id == handle && !h->destroyed) {
            h->destroyed = 1;
            /* Wakes an accept or a receive blocked on the socket. */
            if (h->fd >= 0)
                shutdown(h->fd, SHUT_RDWR);
            if (!h->calls)
                free_handle(h);
            result = SF_OK;
            break;
        }
    }
    pthread_mutex_unlock(&handles_lock);
    return result;
}

void *SfIpcGetIdentityToken(int handle)
{
    Handle *h = acquire(handle);
    if (!h)
        return NULL;
    socklen_t size = sizeof h->peer;
    void *token = h->fd >= 0 && !h->path && !getsockopt(h->fd, SOL_SOCKET, SO_PEERCRED, &h->peer, &size) ? &h->peer : NULL;
    release(h);
    return token;
}
