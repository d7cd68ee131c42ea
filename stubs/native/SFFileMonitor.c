/*
 * Stand-in for libSFFileMonitor.I, the macOS file-monitor library of the engine's Mac code, on
 * Linux: only the functions that 007's SFFileMon calls under Mono. Mono loads it through the
 * <dllmap> in JalvaRa.dll.config.
 *
 * - A registered folder is watched with inotify, each subfolder too (folders created or moved in
 *   later are added as they come). Each change is reported to the callback with the reason the
 *   Mac library gives: added, deleted, modified, or renamed with the old and the new path; a move
 *   into or out of the folder is an add or a delete.
 * - Trash moves the item to the freedesktop trash of the user ($XDG_DATA_HOME or
 *   $HOME/.local/share, Trash/files and Trash/info); where it cannot be moved there (another
 *   file system), it is deleted.
 * - Delete removes a file, or a folder with all it holds, for good (not into the trash).
 * - Finder's file-state notifications have no receiver here: posting succeeds.
 * - Hidden means a name that starts with '.'.
 * Results are 0 for success, as the callers compare them with SfResult's success value.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <ftw.h>
#include <limits.h>
#include <poll.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/inotify.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

enum { REASON_ADD, REASON_DEL, REASON_MOD, REASON_REN };
#define SF_FAILURE 0xA0000063u

typedef void (*FileEventCallback)(void *context, const char *orgfile, int orgsize, const char *modfile, int modsize, unsigned int reason);

typedef struct {
    int wd;
    char *path;
} Watch;

typedef struct Monitor {
    char *root;
    FileEventCallback callback;
    void *context;
    int fd;
    int wake[2];
    pthread_t thread;
    Watch *watches;
    int count, capacity;
    struct Monitor *next;
} Monitor;

static pthread_mutex_t monitors_lock = PTHREAD_MUTEX_INITIALIZER;
static Monitor *monitors;

static char *join(const char *dir, const char *name)
{
    char *path = malloc(strlen(dir) + strlen(name) + 2);
    sprintf(path, "%s/%s", dir, name);
    return path;
}

static const char *watch_path(Monitor *m, int wd)
{
    for (int i = 0; i < m->count; i++)
        if (m->watches[i].wd == wd)
            return m->watches[i].path;
    return NULL;
}

static void forget_watch(Monitor *m, int wd)
{
    for (int i = 0; i < m->count; i++)
        if (m->watches[i].wd == wd) {
            free(m->watches[i].path);
            m->watches[i] = m->watches[--m->count];
            return;
        }
}

/* Watches the folder and, below it, every subfolder. */
static void add_watches(Monitor *m, const char *path)
{
    int wd = inotify_add_watch(m->fd, path, IN_CREATE | IN_DELETE | IN_MODIFY | IN_CLOSE_WRITE | IN_ATTRIB |
                               IN_MOVED_FROM | IN_MOVED_TO | IN_DONT_FOLLOW | IN_ONLYDIR);
    if (wd < 0)
        return;
    if (!watch_path(m, wd)) {
        if (m->count == m->capacity) {
            m->capacity = m->capacity ? m->capacity * 2 : 16;
            m->watches = realloc(m->watches, m->capacity * sizeof(Watch));
        }
        m->watches[m->count].wd = wd;
        m->watches[m->count].path = strdup(path);
        m->count++;
    }
    DIR *dir = opendir(path);
    if (!dir)
        return;
    struct dirent *entry;
    while ((entry = readdir(dir))) {
        if (!strcmp(entry->d_name, ".") || !strcmp(entry->d_name, ".."))
            continue;
        char *child = join(path, entry->d_name);
        struct stat st;
        if (!lstat(child, &st) && S_ISDIR(st.st_mode))
            add_watches(m, child);
        free(child);
    }
    closedir(dir);
}

/* A folder renamed inside the tree keeps its watches; their paths follow it. */
static void rename_watches(Monitor *m, const char *from, const char *to)
{
    size_t length = strlen(from);
    for (int i = 0; i < m->count; i++) {
        char *path = m->watches[i].path;
        if (!strncmp(path, from, length) && (path[length] == '/' || path[length] == '\0')) {
            char *moved = malloc(strlen(to) + strlen(path + length) + 1);
            sprintf(moved, "%s%s", to, path + length);
            free(path);
            m->watches[i].path = moved;
        }
    }
}

/* A folder moved out of the tree is no longer watched. */
static void remove_watches(Monitor *m, const char *from)
{
    size_t length = strlen(from);
    for (int i = m->count - 1; i >= 0; i--) {
        char *path = m->watches[i].path;
        if (!strncmp(path, from, length) && (path[length] == '/' || path[length] == '\0')) {
            inotify_rm_watch(m->fd, m->watches[i].wd);
            forget_watch(m, m->watches[i].wd);
        }
    }
}

typedef struct {
    Monitor *m;
    const char *org, *mod;
    unsigned int reason;
} Report;

static void *call_back(void *arg)
{
    Report *r = arg;
    r->m->callback(r->m->context, r->org, (int)strlen(r->org) + 1, r->mod, r->mod ? (int)strlen(r->mod) + 1 : 0, r->reason);
    return NULL;
}

/* Each change is handed over on a thread of its own, waited for: the runtime takes the thread
   that calls into it for one of its own, and the watching thread, which blocks in poll, must not
   be one (it would keep the runtime from unloading). */
static void report(Monitor *m, const char *org, const char *mod, unsigned int reason)
{
    Report r = { m, org, mod, reason };
    pthread_t thread;
    if (pthread_create(&thread, NULL, call_back, &r))
        call_back(&r);
    else
        pthread_join(thread, NULL);
}

static void *watch_loop(void *arg)
{
    Monitor *m = arg;
    char buffer[64 * 1024] __attribute__((aligned(__alignof__(struct inotify_event))));
    char *moved_from = NULL;
    int moved_from_dir = 0;
    uint32_t moved_cookie = 0;
    for (;;) {
        struct pollfd fds[2] = { { m->fd, POLLIN, 0 }, { m->wake[0], POLLIN, 0 } };
        /* A move out of the tree shows as a move-from whose move-to never comes. */
        int ready = poll(fds, 2, moved_from ? 20 : -1);
        if (ready < 0 && errno == EINTR)
            continue;
        if (ready < 0 || (fds[1].revents & POLLIN))
            break;
        if (ready == 0) {
            if (moved_from_dir)
                remove_watches(m, moved_from);
            report(m, moved_from, NULL, REASON_DEL);
            free(moved_from);
            moved_from = NULL;
            continue;
        }
        ssize_t length = read(m->fd, buffer, sizeof buffer);
        if (length <= 0)
            continue;
        for (char *p = buffer; p < buffer + length;) {
            struct inotify_event *ev = (struct inotify_event *)p;
            p += sizeof(struct inotify_event) + ev->len;
            if (ev->mask & IN_IGNORED) {
                forget_watch(m, ev->wd);
                /* The monitored folder itself is gone: nothing is left to watch. */
                if (!m->count)
                    goto done;
                continue;
            }
            const char *dir = watch_path(m, ev->wd);
            if (!dir || !ev->len)
                continue;
            char *path = join(dir, ev->name);
            int is_dir = (ev->mask & IN_ISDIR) != 0;
            if (moved_from && !((ev->mask & IN_MOVED_TO) && ev->cookie == moved_cookie)) {
                if (moved_from_dir)
                    remove_watches(m, moved_from);
                report(m, moved_from, NULL, REASON_DEL);
                free(moved_from);
                moved_from = NULL;
            }
            if (ev->mask & IN_MOVED_FROM) {
                moved_from = path;
                moved_from_dir = is_dir;
                moved_cookie = ev->cookie;
                continue;
            }
            if (ev->mask & IN_MOVED_TO) {
                if (moved_from) {
                    if (moved_from_dir)
                        rename_watches(m, moved_from, path);
                    report(m, moved_from, path, REASON_REN);
                    free(moved_from);
                    moved_from = NULL;
                } else {
                    if (is_dir)
                        add_watches(m, path);
                    report(m, path, NULL, REASON_ADD);
                }
            } else if (ev->mask & IN_CREATE) {
                if (is_dir)
                    add_watches(m, path);
                report(m, path, NULL, REASON_ADD);
            } else if (ev->mask & IN_DELETE) {
                report(m, path, NULL, REASON_DEL);
            } else if (!is_dir || (ev->mask & IN_ATTRIB)) {
                report(m, path, NULL, REASON_MOD);
            }
            free(path);
        }
    }
done:
    free(moved_from);
    return NULL;
}

int SfRegisterFileNotificationHandler(const char *monitored_path, FileEventCallback callback, void *context)
{
    Monitor *m = calloc(1, sizeof(Monitor));
    m->root = strdup(monitored_path);
    for (size_t n = strlen(m->root); n > 1 && m->root[n - 1] == '/'; n--)
        m->root[n - 1] = '\0';
    m->callback = callback;
    m->context = context;
    m->fd = inotify_init1(IN_CLOEXEC);
    if (m->fd < 0 || pipe(m->wake) < 0) {
        if (m->fd >= 0)
            close(m->fd);
        free(m->root);
        free(m);
        return -1;
    }
    add_watches(m, m->root);
    pthread_mutex_lock(&monitors_lock);
    m->next = monitors;
    monitors = m;
    pthread_mutex_unlock(&monitors_lock);
    pthread_create(&m->thread, NULL, watch_loop, m);
    return 0;
}

int SfUnregisterFileNotificationHandler(const char *monitored_path)
{
    pthread_mutex_lock(&monitors_lock);
    Monitor **link = &monitors;
    size_t length = strlen(monitored_path);
    while (length > 1 && monitored_path[length - 1] == '/')
        length--;
    while (*link && (strncmp((*link)->root, monitored_path, length) || (*link)->root[length]))
        link = &(*link)->next;
    Monitor *m = *link;
    if (m)
        *link = m->next;
    pthread_mutex_unlock(&monitors_lock);
    if (!m)
        return -1;
    if (write(m->wake[1], "x", 1) < 0 || (!pthread_equal(pthread_self(), m->thread) && pthread_join(m->thread, NULL)))
        pthread_detach(m->thread);
    close(m->fd);
    close(m->wake[0]);
    close(m->wake[1]);
    for (int i = 0; i < m->count; i++)
        free(m->watches[i].path);
    free(m->watches);
    free(m->root);
    free(m);
    return 0;
}

static int remove_entry(const char *path, const struct stat *st, int type, struct FTW *ftw)
{
    return remove(path);
}

static void make_dirs(const char *path)
{
    char *copy = strdup(path);
    for (char *p = copy + 1; *p; p++)
        if (*p == '/') {
            *p = '\0';
            mkdir(copy, 0700);
            *p = '/';
        }
    mkdir(copy, 0700);
    free(copy);
}

int SfFileMonitorTrashFile(const char *path_to_trash)
{
    struct stat st;
    if (lstat(path_to_trash, &st))
        return (int)SF_FAILURE;

    char trash[PATH_MAX];
    const char *data = getenv("XDG_DATA_HOME");
    if (data && *data)
        snprintf(trash, sizeof trash, "%s/Trash", data);
    else
        snprintf(trash, sizeof trash, "%s/.local/share/Trash", getenv("HOME") ? getenv("HOME") : "");
    char files[PATH_MAX], info[PATH_MAX];
    snprintf(files, sizeof files, "%s/files", trash);
    snprintf(info, sizeof info, "%s/info", trash);
    make_dirs(files);
    make_dirs(info);

    const char *name = strrchr(path_to_trash, '/');
    name = name ? name + 1 : path_to_trash;
    char target[PATH_MAX], entry[PATH_MAX];
    for (int n = 1;; n++) {
        if (n == 1)
            snprintf(target, sizeof target, "%s/%s", files, name);
        else
            snprintf(target, sizeof target, "%s/%s.%d", files, name, n);
        snprintf(entry, sizeof entry, "%s/%s.trashinfo", info, strrchr(target, '/') + 1);
        int fd = open(entry, O_WRONLY | O_CREAT | O_EXCL, 0600);
        if (fd < 0)
            continue;
        char stamp[32];
        time_t now = time(NULL);
        strftime(stamp, sizeof stamp, "%Y-%m-%dT%H:%M:%S", localtime(&now));
        dprintf(fd, "[Trash Info]\nPath=%s\nDeletionDate=%s\n", path_to_trash, stamp);
        close(fd);
        break;
    }
    if (!rename(path_to_trash, target))
        return 0;
    unlink(entry);
    if (S_ISDIR(st.st_mode))
        return nftw(path_to_trash, remove_entry, 16, FTW_DEPTH | FTW_PHYS) ? (int)SF_FAILURE : 0;
    return unlink(path_to_trash) ? (int)SF_FAILURE : 0;
}

int SfFileMonitorDeleteFile(const char *full_file_name)
{
    struct stat st;
    if (lstat(full_file_name, &st))
        return (int)SF_FAILURE;
    if (S_ISDIR(st.st_mode))
        return nftw(full_file_name, remove_entry, 16, FTW_DEPTH | FTW_PHYS) ? (int)SF_FAILURE : 0;
    return unlink(full_file_name) ? (int)SF_FAILURE : 0;
}

unsigned int SfPostFileStateChangeToDistributedNotificationCenter(const char *filename, int newState)
{
    return 0;
}

unsigned int SfIsHiddenWithXAttr(const char *path, int *hidden)
{
    const char *name = strrchr(path, '/');
    name = name ? name + 1 : path;
    *hidden = name[0] == '.';
    return 0;
}
