/*
 * Stand-in for the macOS CoreFoundation framework (and SystemConfiguration's computer name) on
 * Linux: only the functions that JalvaRa's Mac code calls under Mono (the MonoMac CF stand-ins,
 * CFPrefrences and DefaultsHelper). Mono loads it through the <dllmap> in JalvaRa.dll.config.
 *
 * Objects are strings (UTF-8), 64-bit numbers and arrays, reference counted. The preferences of
 * each application domain are one text file, $HOME/Library/Preferences/<domain>.prefs, with one
 * "key TAB type TAB value" line per value (type s = string, n = number; backslash, tab, CR and
 * newline escaped). HOME is read at each call and every change is written at once.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <errno.h>
#include <pthread.h>
#include <unistd.h>
#include <sys/stat.h>

typedef long CFIndex;
typedef unsigned char Boolean;
typedef unsigned int CFStringEncoding;
typedef const void *CFTypeRef;

enum { TYPE_STRING = 1, TYPE_NUMBER, TYPE_ARRAY };
enum { kCFNumberSInt32Type = 3 };
#define kCFStringEncodingUTF8 0x08000100

typedef struct {
    int type;
    long refs;
    char *text;
    long long number;
    CFTypeRef *items;
    CFIndex count;
} Object;

typedef struct {
    char *key;
    char type;
    char *value;
} Entry;

typedef struct {
    Entry *items;
    size_t count;
} Entries;

static pthread_mutex_t files_lock = PTHREAD_MUTEX_INITIALIZER;

static Object *new_object(int type)
{
    Object *o = calloc(1, sizeof(Object));
    o->type = type;
    o->refs = 1;
    return o;
}

static Object *new_string(const char *text)
{
    Object *o = new_object(TYPE_STRING);
    o->text = strdup(text);
    return o;
}

static Object *new_number(long long number)
{
    Object *o = new_object(TYPE_NUMBER);
    o->number = number;
    return o;
}

CFTypeRef CFRetain(CFTypeRef cf)
{
    if (cf)
        __atomic_add_fetch(&((Object *)cf)->refs, 1, __ATOMIC_SEQ_CST);
    return cf;
}

/* Arrays do not own their items (they are made without callbacks). */
void CFRelease(CFTypeRef cf)
{
    Object *o = (Object *)cf;
    if (!o || __atomic_sub_fetch(&o->refs, 1, __ATOMIC_SEQ_CST) > 0)
        return;
    free(o->text);
    free(o->items);
    free(o);
}

CFTypeRef CFStringCreateWithCString(CFTypeRef allocator, const char *text, CFStringEncoding encoding)
{
    return text ? new_string(text) : NULL;
}

/* Length in UTF-16 units, as CoreFoundation counts it. */
CFIndex CFStringGetLength(CFTypeRef string)
{
    const Object *o = string;
    CFIndex length = 0;
    if (!o || o->type != TYPE_STRING)
        return 0;
    for (const unsigned char *p = (const unsigned char *)o->text; *p; p++) {
        if ((*p & 0xC0) != 0x80)
            length++;
        if (*p >= 0xF0)
            length++;
    }
    return length;
}

CFIndex CFStringGetMaximumSizeForEncoding(CFIndex length, CFStringEncoding encoding)
{
    return length * 3;
}

Boolean CFStringGetCString(CFTypeRef string, char *buffer, CFIndex size, CFStringEncoding encoding)
{
    const Object *o = string;
    if (!o || o->type != TYPE_STRING || (CFIndex)strlen(o->text) + 1 > size)
        return 0;
    strcpy(buffer, o->text);
    return 1;
}

CFTypeRef CFNumberCreate(CFTypeRef allocator, CFIndex type, const void *value)
{
    return new_number(type == kCFNumberSInt32Type ? *(const int *)value : *(const long long *)value);
}

CFTypeRef CFArrayCreate(CFTypeRef allocator, const void **values, CFIndex count, const void *callbacks)
{
    Object *o = new_object(TYPE_ARRAY);
    o->items = calloc(count > 0 ? count : 1, sizeof(CFTypeRef));
    memcpy(o->items, values, count * sizeof(CFTypeRef));
    o->count = count;
    return o;
}

/* Preferences files */

static char *prefs_path(const Object *domain, int create_folder)
{
    const char *home = getenv("HOME");
    char *path;
    if (!home || !domain || domain->type != TYPE_STRING)
        return NULL;
    path = malloc(strlen(home) + strlen(domain->text) + 40);
    if (create_folder) {
        sprintf(path, "%s/Library", home);
        mkdir(path, 0700);
        sprintf(path, "%s/Library/Preferences", home);
        mkdir(path, 0700);
    }
    sprintf(path, "%s/Library/Preferences/%s.prefs", home, domain->text);
    return path;
}

static char *unescape(const char *text)
{
    char *result = malloc(strlen(text) + 1), *out = result;
    for (; *text; text++) {
        if (*text == '\\' && text[1]) {
            text++;
            *out++ = *text == 't' ? '\t' : *text == 'n' ? '\n' : *text == 'r' ? '\r' : *text;
        } else {
            *out++ = *text;
        }
    }
    *out = 0;
    return result;
}

static void write_escaped(FILE *file, const char *text)
{
    for (; *text; text++) {
        switch (*text) {
        case '\\': fputs("\\\\", file); break;
        case '\t': fputs("\\t", file); break;
        case '\n': fputs("\\n", file); break;
        case '\r': fputs("\\r", file); break;
        default: fputc(*text, file);
        }
    }
}

static void free_entries(Entries *entries)
{
    for (size_t i = 0; i < entries->count; i++) {
        free(entries->items[i].key);
        free(entries->items[i].value);
    }
    free(entries->items);
    entries->items = NULL;
    entries->count = 0;
}

static void add_entry(Entries *entries, char *key, char type, char *value)
{
    entries->items = realloc(entries->items, (entries->count + 1) * sizeof(Entry));
    entries->items[entries->count].key = key;
    entries->items[entries->count].type = type;
    entries->items[entries->count].value = value;
    entries->count++;
}

static void load(const char *path, Entries *entries)
{
    FILE *file = fopen(path, "r");
    char *line = NULL;
    size_t size = 0;
    ssize_t length;
    if (!file)
        return;
    while ((length = getline(&line, &size, file)) > 0) {
        char *type, *value;
        if (line[length - 1] == '\n')
            line[length - 1] = 0;
        type = strchr(line, '\t');
        if (!type || !type[1] || type[2] != '\t')
            continue;
        *type++ = 0;
        value = type + 2;
        add_entry(entries, unescape(line), *type, unescape(value));
    }
    free(line);
    fclose(file);
}

static int save(const char *path, const Entries *entries)
{
    char *temp = malloc(strlen(path) + 8);
    FILE *file;
    int ok;
    sprintf(temp, "%s.new", path);
    file = fopen(temp, "w");
    if (!file) {
        free(temp);
        return 0;
    }
    for (size_t i = 0; i < entries->count; i++) {
        write_escaped(file, entries->items[i].key);
        fprintf(file, "\t%c\t", entries->items[i].type);
        write_escaped(file, entries->items[i].value);
        fputc('\n', file);
    }
    ok = fclose(file) == 0 && rename(temp, path) == 0;
    free(temp);
    return ok;
}

static Entry *find(Entries *entries, const char *key)
{
    for (size_t i = 0; i < entries->count; i++)
        if (strcmp(entries->items[i].key, key) == 0)
            return &entries->items[i];
    return NULL;
}

CFTypeRef CFPreferencesCopyAppValue(CFTypeRef key, CFTypeRef applicationID)
{
    const Object *k = key;
    char *path = prefs_path(applicationID, 0);
    Entries entries = { NULL, 0 };
    Entry *entry;
    Object *result = NULL;
    if (!path || !k || k->type != TYPE_STRING) {
        free(path);
        return NULL;
    }
    pthread_mutex_lock(&files_lock);
    load(path, &entries);
    pthread_mutex_unlock(&files_lock);
    entry = find(&entries, k->text);
    if (entry)
        result = entry->type == 'n' ? new_number(strtoll(entry->value, NULL, 10)) : new_string(entry->value);
    free_entries(&entries);
    free(path);
    return result;
}

/* A NULL value removes the key; values other than strings and numbers are not kept. */
void CFPreferencesSetAppValue(CFTypeRef key, CFTypeRef value, CFTypeRef applicationID)
{
    const Object *k = key, *v = value;
    char *path = prefs_path(applicationID, 1);
    Entries entries = { NULL, 0 };
    Entry *entry;
    char *text = NULL;
    if (!path || !k || k->type != TYPE_STRING || (v && v->type == TYPE_ARRAY)) {
        free(path);
        return;
    }
    if (v && v->type == TYPE_NUMBER) {
        text = malloc(24);
        sprintf(text, "%lld", v->number);
    } else if (v) {
        text = strdup(v->text);
    }
    pthread_mutex_lock(&files_lock);
    load(path, &entries);
    entry = find(&entries, k->text);
    if (entry && !text) {
        free(entry->key);
        free(entry->value);
        *entry = entries.items[--entries.count];
    } else if (entry) {
        free(entry->value);
        entry->value = text;
        entry->type = v->type == TYPE_NUMBER ? 'n' : 's';
    } else if (text) {
        add_entry(&entries, strdup(k->text), v->type == TYPE_NUMBER ? 'n' : 's', text);
    }
    if (!save(path, &entries))
        fprintf(stderr, "CoreFoundation stand-in: cannot write %s: %s\n", path, strerror(errno));
    pthread_mutex_unlock(&files_lock);
    free_entries(&entries);
    free(path);
}

/* Changes are written when they are made, so there is nothing left to write. */
Boolean CFPreferencesAppSynchronize(CFTypeRef applicationID)
{
    return 1;
}

Boolean CFPreferencesGetAppBooleanValue(CFTypeRef key, CFTypeRef applicationID, Boolean *valid)
{
    Object *value = (Object *)CFPreferencesCopyAppValue(key, applicationID);
    Boolean result = 0, found = 0;
    if (value && value->type == TYPE_NUMBER) {
        result = value->number != 0;
        found = 1;
    } else if (value) {
        result = !strcasecmp(value->text, "true") || !strcasecmp(value->text, "yes") || !strcmp(value->text, "1");
        found = result || !strcasecmp(value->text, "false") || !strcasecmp(value->text, "no") || !strcmp(value->text, "0");
    }
    CFRelease(value);
    if (valid)
        *valid = found;
    return result;
}

CFIndex CFPreferencesGetAppIntegerValue(CFTypeRef key, CFTypeRef applicationID, Boolean *valid)
{
    Object *value = (Object *)CFPreferencesCopyAppValue(key, applicationID);
    CFIndex result = 0;
    Boolean found = 0;
    if (value && value->type == TYPE_NUMBER) {
        result = value->number;
        found = 1;
    } else if (value && *value->text) {
        char *end;
        result = strtol(value->text, &end, 10);
        found = *end == 0;
        if (!found)
            result = 0;
    }
    CFRelease(value);
    if (valid)
        *valid = found;
    return result;
}

/* SystemConfiguration: the computer's name is the host name here. */
CFTypeRef SCDynamicStoreCopyComputerName(CFTypeRef store, CFStringEncoding *nameEncoding)
{
    char name[256] = { 0 };
    if (gethostname(name, sizeof(name) - 1) != 0)
        return NULL;
    if (nameEncoding)
        *nameEncoding = kCFStringEncodingUTF8;
    return new_string(name);
}
