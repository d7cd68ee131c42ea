/*
 * Stand-in for kernel32.dll on Linux: only the functions that the code calls under Mono. Mono
 * loads it through the <dllmap> in JalvaRa.dll.config. Strings come as UTF-16 (CharSet.Unicode);
 * failures set errno to the Win32 error code, which Mono hands to Marshal.GetLastWin32Error for
 * imports declared with SetLastError.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <unistd.h>

/* ==== MoveFileEx: the engine's downloads (SFSUtils.MoveFileReplaceIfExists) ==== */

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_NOT_SAME_DEVICE 17
#define ERROR_GEN_FAILURE 31
#define ERROR_SHARING_VIOLATION 32
#define ERROR_DISK_FULL 112
#define ERROR_ALREADY_EXISTS 183

/* A UTF-16 string as UTF-8, with '\' as '/' (Windows takes both as separators). */
static char *path_from_utf16(const uint16_t *text)
{
    size_t length = 0;
    while (text[length])
        length++;
    char *path = malloc(length * 3 + 1), *out = path;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c == '\\')
            c = '/';
        if (c < 0x80) {
            *out++ = (char)c;
        } else if (c < 0x800) {
            *out++ = (char)(0xC0 | c >> 6);
            *out++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *out++ = (char)(0xE0 | c >> 12);
            *out++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *out++ = (char)(0x80 | (c & 0x3F));
        } else {
            *out++ = (char)(0xF0 | c >> 18);
            *out++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *out++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *out++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *out = '\0';
    return path;
}

static int win32_error_from_errno(int error)
{
    switch (error) {
    case ENOENT:
        return ERROR_FILE_NOT_FOUND;
    case ENOTDIR:
        return ERROR_PATH_NOT_FOUND;
    case EACCES:
    case EPERM:
    case EROFS:
    case EISDIR:
        return ERROR_ACCESS_DENIED;
    case EEXIST:
    case ENOTEMPTY:
        return ERROR_ALREADY_EXISTS;
    case EXDEV:
        return ERROR_NOT_SAME_DEVICE;
    case EBUSY:
    case ETXTBSY:
        return ERROR_SHARING_VIOLATION;
    case ENOSPC:
        return ERROR_DISK_FULL;
    default:
        return ERROR_GEN_FAILURE;
    }
}

#define MOVEFILE_REPLACE_EXISTING 0x1
#define MOVEFILE_COPY_ALLOWED 0x2
#define MOVEFILE_WRITE_THROUGH 0x8

/* A move to another file system: the file is copied (content, mode and times), then removed. */
static int copy_and_delete(const char *from, const char *to, const struct stat *st, unsigned int flags)
{
    int in = open(from, O_RDONLY | O_CLOEXEC);
    if (in < 0)
        return errno;
    int out = open(to, O_WRONLY | O_CREAT | O_TRUNC | O_CLOEXEC | ((flags & MOVEFILE_REPLACE_EXISTING) ? 0 : O_EXCL), st->st_mode & 07777);
    if (out < 0) {
        int error = errno;
        close(in);
        return error;
    }
    char buffer[64 * 1024];
    ssize_t count;
    int error = 0;
    while ((count = read(in, buffer, sizeof buffer)) > 0)
        for (ssize_t done = 0; done < count && !error;) {
            ssize_t written = write(out, buffer + done, count - done);
            if (written < 0)
                error = errno;
            else
                done += written;
        }
    if (count < 0 && !error)
        error = errno;
    if (!error && (flags & MOVEFILE_WRITE_THROUGH) && fsync(out))
        error = errno;
    struct timespec times[2] = { st->st_atim, st->st_mtim };
    futimens(out, times);
    close(in);
    if (close(out) && !error)
        error = errno;
    if (error) {
        unlink(to);
        return error;
    }
    return unlink(from) ? errno : 0;
}

/*
 * Renames a file or folder. An existing target is replaced only with MOVEFILE_REPLACE_EXISTING,
 * and then only if it is a file that is not read-only (ERROR_ACCESS_DENIED otherwise, as on
 * Windows); a file moves to another file system only with MOVEFILE_COPY_ALLOWED, and
 * MOVEFILE_WRITE_THROUGH returns after such a copy is on the disk.
 */
int MoveFileExW(const uint16_t *existing_file_name, const uint16_t *new_file_name, unsigned int flags)
{
    char *from = path_from_utf16(existing_file_name), *to = path_from_utf16(new_file_name);
    struct stat source, target;
    int error = 0;
    if (lstat(from, &source)) {
        error = errno;
    } else if (!lstat(to, &target) && strcmp(from, to)) {
        if (!(flags & MOVEFILE_REPLACE_EXISTING))
            error = EEXIST;
        else if (S_ISDIR(target.st_mode) || !(target.st_mode & S_IWUSR))
            error = EACCES;
    }
    if (!error && rename(from, to)) {
        error = errno;
        if (error == EXDEV && (flags & MOVEFILE_COPY_ALLOWED) && S_ISREG(source.st_mode))
            error = copy_and_delete(from, to, &source, flags);
    }
    free(from);
    free(to);
    errno = error ? win32_error_from_errno(error) : 0;
    return !error;
}

/* ==== end of MoveFileEx ==== */
