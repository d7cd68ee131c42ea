/*
 * Stand-in for user32.dll on Linux: only the functions that the tray program reaches under Mono,
 * the shutdown block reason of its window (014's ShutdownBlocker, while the engine has database
 * writes pending). Mono loads it through the <dllmap> in MeldaRixSync.exe.config.
 *
 * A window's reason (UTF-16, as the caller passes it) is kept until it is destroyed; no session
 * manager here asks for it, so nothing else reads it. Results are Windows BOOLs: nonzero for
 * success; destroying a window's reason that was never created fails, as on Windows.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    void *window;
    uint16_t *reason;
} BlockReason;

static BlockReason *reasons;
static size_t reason_count;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static BlockReason *find(void *window)
{
    for (size_t i = 0; i < reason_count; i++)
        if (reasons[i].window == window)
            return &reasons[i];
    return NULL;
}

int ShutdownBlockReasonCreate(void *window, const uint16_t *reason)
{
    size_t length = 0;
    uint16_t *copy;
    BlockReason *entry;
    if (!window || !reason)
        return 0;
    while (reason[length])
        length++;
    copy = malloc((length + 1) * sizeof(uint16_t));
    if (!copy)
        return 0;
    memcpy(copy, reason, (length + 1) * sizeof(uint16_t));
    pthread_mutex_lock(&lock);
    entry = find(window);
    if (!entry) {
        BlockReason *grown = realloc(reasons, (reason_count + 1) * sizeof(BlockReason));
        if (!grown) {
            pthread_mutex_unlock(&lock);
            free(copy);
            return 0;
        }
        reasons = grown;
        entry = &reasons[reason_count++];
        entry->window = window;
        entry->reason = NULL;
    }
    free(entry->reason);
    entry->reason = copy;
    pthread_mutex_unlock(&lock);
    return 1;
}

int ShutdownBlockReasonDestroy(void *window)
{
    BlockReason *entry;
    pthread_mutex_lock(&lock);
    entry = find(window);
    if (entry) {
        free(entry->reason);
        *entry = reasons[--reason_count];
    }
    pthread_mutex_unlock(&lock);
    return entry != NULL;
}
