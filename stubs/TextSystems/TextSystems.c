/* Stand-in for the console's native TextSystems plug-in and the Xbox Live services behind it
 * (word filter, string verification, presence, virtual keyboard). The console is not here: this
 * library lets the C# bindings' [DllImport("TextSystems")] load on this machine, and each call
 * computes its result from its input. stubs/Stubs.csproj compiles it with cc into libTextSystems.so.
 *
 * Strings cross as UTF-16; bool returns and the callbacks' bools as 4-byte ints. Every completion
 * is called before its function returns. What a call hands out is a handle into a table, never
 * reused: the caller disposes what it was handed, and what belongs to it (list elements, title
 * records, broadcast records) goes with it, so a Dispose in any order frees nothing twice. */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <uchar.h>

enum { Online = 1, Away = 2, Offline = 3 };                    /* UserPresenceState */
enum { PC = 5, XboxOne = 7 };                                   /* PresenceDeviceType */
enum { FullScreen = 1, Background = 4 };                        /* PresenceTitleViewState */
enum { DetailUser = 1, DetailAll = 4 };                         /* PresenceDetailLevel */
enum { People = 0, Favorites = 1 };                             /* SocialGroupType */
enum { Success = 0, Offensive = 1, TooLong = 2 };               /* VerifyStringResultCode */
enum { Completed = 1, Canceled = 2 };                           /* AsyncStatus */
enum { VerifyMaxLength = 256, ThisTitle = 123456789, LocalUserId = 1 };

typedef void (*ObjectResultCallback)(uint32_t result, intptr_t lresult, intptr_t userData);
typedef void (*GenericActionCallback)(uint32_t result, intptr_t userData);

/* The presence service's users: the first is the local user, signed in as user id 1, in this title. */
typedef struct User
{
    const char16_t *xuid;
    uint32_t state, favorite, titleId, active, device, viewState;
    const char16_t *titleName, *presence;  /* no title record where titleName is NULL */
    uint64_t modified;                      /* Windows file time */
    const char16_t *broadcastId, *provider, *session;
    uint64_t start;
    uint32_t viewers;
    char16_t *presenceSet;                  /* what the game set, in place of presence */
} User;

static User users[] =
{
    { u"2533274800000001", Online, 0, ThisTitle, 1, XboxOne, FullScreen, u"TextSystems Sample", u"Main menu",
      134414073000000000 },
    { u"2533274800000002", Online, 1, 987654321, 1, XboxOne, FullScreen, u"Racing Game", u"Lap 2 of 3",
      134414100000000000, u"bc-4711", u"Twitch", u"session-42", 134414073000000000, 128 },
    { u"2533274800000003", Away, 0, 555555555, 0, PC, Background, u"Puzzle Game", u"Level 12",
      134412786000000000 },
    { u"2533274800000004", Offline, 0 },
};
enum { UserCount = sizeof users / sizeof *users };

static const char *const offensiveWords[] = { "crap", "damn", "idiot", "jerk", "stupid" };

/* What the stand-in hands out: a result, a list, a record. */
typedef struct Node
{
    intptr_t self;
    int root;           /* handed to the caller, who disposes it */
    uint32_t num[4];
    uint64_t date;
    char16_t *str[4];
    uint32_t count;
    intptr_t *items;    /* what belongs to it */
} Node;

static Node **nodes;
static intptr_t nodeCount;

static Node *N(intptr_t h)
{
    return h > 0 && h <= nodeCount ? nodes[h - 1] : NULL;
}

static Node *add(int root)
{
    Node *n = calloc(1, sizeof *n);
    nodes = realloc(nodes, ++nodeCount * sizeof *nodes);
    nodes[nodeCount - 1] = n;
    n->self = nodeCount;
    n->root = root;
    return n;
}

static void put(Node *n, intptr_t item)
{
    n->items = realloc(n->items, (n->count + 1) * sizeof *n->items);
    n->items[n->count++] = item;
}

static void release(intptr_t h)
{
    Node *n = N(h);
    if (!n)
    {
        return;
    }
    nodes[h - 1] = NULL;
    for (uint32_t i = 0; i < n->count; i++)
    {
        release(n->items[i]);
    }
    for (int i = 0; i < 4; i++)
    {
        free(n->str[i]);
    }
    free(n->items);
    free(n);
}

static void dispose(intptr_t h)
{
    if (N(h) && N(h)->root)
    {
        release(h);
    }
}

static size_t wlen(const char16_t *s)
{
    size_t n = 0;
    while (s[n])
    {
        n++;
    }
    return n;
}

static char16_t *wdupn(const char16_t *s, size_t n)
{
    char16_t *d = malloc((n + 1) * sizeof *d);
    memcpy(d, s, n * sizeof *d);
    d[n] = 0;
    return d;
}

static char16_t *wdup(const char16_t *s)
{
    return s ? wdupn(s, wlen(s)) : NULL;
}

static int wsame(const char16_t *a, const char16_t *b)
{
    while (*a && *a == *b)
    {
        a++, b++;
    }
    return *a == *b;
}

static void put8(const char16_t *s)     /* UTF-16 to standard error as UTF-8 */
{
    for (; s && *s; s++)
    {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        }
        int n = c < 0x80 ? 0 : c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
        fputc(n ? ((0xFF80 >> n) & 0xFF) | c >> 6 * n : c, stderr);
        while (n--)
        {
            fputc(0x80 | (c >> 6 * n & 63), stderr);
        }
    }
}

static char16_t *from8(const char *s)   /* a UTF-8 line to UTF-16 */
{
    char16_t *d = malloc((strlen(s) + 1) * sizeof *d), *p = d;
    while (*s)
    {
        uint32_t c = (unsigned char)*s++;
        int n = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= n ? 0x3F >> n : 0x7F;
        while (n-- && (*s & 0xC0) == 0x80)
        {
            c = c << 6 | (*s++ & 63);
        }
        if (c >= 0x10000)
        {
            *p++ = 0xD800 + ((c - 0x10000) >> 10);
            c = 0xDC00 + (c & 0x3FF);
        }
        *p++ = c;
    }
    *p = 0;
    return d;
}

static int isWordChar(char16_t c)
{
    return c >= 0x80 || (c >= '0' && c <= '9') || ((c | 32) >= 'a' && (c | 32) <= 'z');
}

static int isOffensive(const char16_t *word, size_t n)
{
    for (size_t i = 0; i < sizeof offensiveWords / sizeof *offensiveWords; i++)
    {
        size_t k = 0;
        while (k < n && offensiveWords[i][k] && ((word[k] >= 'A' && word[k] <= 'Z') ? word[k] | 32 : word[k]) == offensiveWords[i][k])
        {
            k++;
        }
        if (k == n && !offensiveWords[i][k])
        {
            return 1;
        }
    }
    return 0;
}

/* The word filter: returns text with each offensive whole word masked with '*' a letter, or taken
 * out with one space beside it; first is the first offensive word as written, NULL if none. */
static char16_t *filter(const char16_t *s, int takeOut, const char16_t **first, size_t *firstLength)
{
    size_t n = wlen(s), o = 0;
    char16_t *out = malloc((n + 1) * sizeof *out);
    *first = NULL;
    for (size_t i = 0, w; i < n; i += w)
    {
        for (w = 0; i + w < n && isWordChar(s[i + w]); w++)
        {
        }
        if (!w)
        {
            out[o++] = s[i];
            w = 1;
        }
        else if (!isOffensive(s + i, w))
        {
            memcpy(out + o, s + i, w * sizeof *out);
            o += w;
        }
        else
        {
            if (!*first)
            {
                *first = s + i;
                *firstLength = w;
            }
            if (!takeOut)
            {
                for (size_t k = 0; k < w; k++)
                {
                    out[o++] = '*';
                }
            }
            else if (s[i + w] == ' ')
            {
                w++;
            }
            else if (o && out[o - 1] == ' ')
            {
                o--;
            }
        }
    }
    out[o] = 0;
    return out;
}

/* A call starts for the signed-in local user, with none of its strings NULL. */
static int starts(int32_t userId, const char16_t *const *strings, uint32_t n)
{
    while (n--)
    {
        if (!strings[n])
        {
            return 0;
        }
    }
    return userId == LocalUserId;
}

static int32_t filterComment(const char16_t *comment, int takeOut, void (*callback)(int32_t, const char16_t *))
{
    const char16_t *first;
    size_t length;
    if (!comment)
    {
        return 0;
    }
    char16_t *result = filter(comment, takeOut, &first, &length);
    callback(first != NULL, result);
    free(result);
    return 1;
}

int32_t CensorComment(const char16_t *comment, void (*callback)(int32_t, const char16_t *))
{
    return filterComment(comment, 0, callback);
}

int32_t SanitizeComment(const char16_t *comment, void (*callback)(int32_t, const char16_t *))
{
    return filterComment(comment, 1, callback);
}

static intptr_t verify(const char16_t *s, int root)
{
    Node *r = add(root);
    const char16_t *first;
    size_t length;
    if (wlen(s) > VerifyMaxLength)
    {
        r->num[0] = TooLong;
        return r->self;
    }
    free(filter(s, 0, &first, &length));
    if (first)
    {
        r->num[0] = Offensive;
        r->str[0] = wdupn(first, length);
    }
    return r->self;
}

int32_t StringService_VerifyStringAsync(int32_t userId, const char16_t *s, ObjectResultCallback callback, intptr_t userData)
{
    if (!starts(userId, &s, 1))
    {
        return 0;
    }
    callback(0, verify(s, 1), userData);
    return 1;
}

int32_t StringService_VerifyStringsAsync(int32_t userId, const char16_t **s, uint32_t n, ObjectResultCallback callback, intptr_t userData)
{
    if (!starts(userId, s, n))
    {
        return 0;
    }
    Node *list = add(1);
    for (uint32_t i = 0; i < n; i++)
    {
        put(list, verify(s[i], 0));
    }
    callback(0, list->self, userData);
    return 1;
}

static void setPresence(int active, const char16_t *presence)
{
    users[0].active = active;
    if (presence)
    {
        free(users[0].presenceSet);
        users[0].presenceSet = wdup(presence);
    }
    users[0].modified = (uint64_t)time(NULL) * 10000000 + 116444736000000000;
}

int32_t SetPresence(int32_t userId, const char16_t *text, void (*callback)(int32_t, int32_t))
{
    if (!starts(userId, &text, 1))
    {
        return 0;
    }
    setPresence(1, text);
    callback(1, 0);
    return 1;
}

typedef struct Filters
{
    const uint32_t *devices;
    uint32_t numDevices;
    const uint32_t *titleIds;
    uint32_t numTitleIds;
    int32_t detail;
    uint8_t onlineOnly, broadcastingOnly;
} Filters;

static const Filters everything = { NULL, 0, NULL, 0, DetailAll, 0, 0 };

static int contains(const uint32_t *set, uint32_t n, uint32_t value)
{
    while (n--)
    {
        if (set[n] == value)
        {
            return 1;
        }
    }
    return 0;
}

/* The presence record of xuid as the filters leave it, or 0 where they drop the user. */
static intptr_t record(const char16_t *xuid, const Filters *f, int root)
{
    User *u = users, unknown = { xuid, Offline };
    while (u < users + UserCount && !wsame(u->xuid, xuid))
    {
        u++;
    }
    if (u == users + UserCount)
    {
        u = &unknown;
    }
    int hasTitle = u->titleName && (!f->numDevices || contains(f->devices, f->numDevices, u->device))
                   && (!f->numTitleIds || contains(f->titleIds, f->numTitleIds, u->titleId));
    if (((f->numDevices || f->numTitleIds) && !hasTitle) || (f->onlineOnly && u->state == Offline)
        || (f->broadcastingOnly && !u->broadcastId))
    {
        return 0;
    }
    Node *r = add(root), *titles = add(0);
    r->str[0] = wdup(u->xuid);
    r->num[0] = u->state;
    put(r, titles->self);
    if (hasTitle && f->detail != DetailUser)
    {
        Node *t = add(0);
        put(titles, t->self);
        t->num[0] = u->titleId;
        t->num[1] = u->active;
        t->num[2] = u->device;
        t->num[3] = u->viewState;
        t->str[0] = wdup(u->titleName);
        t->str[1] = wdup(u->presenceSet ? u->presenceSet : u->presence);
        t->date = u->modified;
        if (u->broadcastId && f->detail == DetailAll)
        {
            Node *b = add(0);
            put(t, b->self);
            b->str[0] = wdup(u->broadcastId);
            b->str[1] = wdup(u->provider);
            b->str[2] = wdup(u->session);
            b->date = u->start;
            b->num[0] = u->viewers;
        }
    }
    return r->self;
}

int32_t PresenceService_GetPresenceAsync(int32_t userId, const char16_t *xuid, ObjectResultCallback callback, intptr_t userData)
{
    if (!starts(userId, &xuid, 1))
    {
        return 0;
    }
    callback(0, record(xuid, &everything, 1), userData);
    return 1;
}

static int32_t getMany(int32_t userId, const char16_t **xuids, uint32_t n, const Filters *f, ObjectResultCallback callback, intptr_t userData)
{
    if (!starts(userId, xuids, n))
    {
        return 0;
    }
    Node *list = add(1);
    for (uint32_t i = 0; i < n; i++)
    {
        intptr_t r = record(xuids[i], f, 0);
        if (r)
        {
            put(list, r);
        }
    }
    callback(0, list->self, userData);
    return 1;
}

int32_t PresenceService_GetPresenceForMultipleUsersAsync(int32_t userId, const char16_t **xuids, uint32_t n, ObjectResultCallback callback, intptr_t userData)
{
    return getMany(userId, xuids, n, &everything, callback, userData);
}

int32_t PresenceService_GetPresenceForMultipleUsersAsyncEx(int32_t userId, const char16_t **xuids, uint32_t n,
    const uint32_t *devices, uint32_t numDevices, const uint32_t *titleIds, uint32_t numTitleIds, int32_t detail,
    uint8_t onlineOnly, uint8_t broadcastingOnly, ObjectResultCallback callback, intptr_t userData)
{
    Filters f = { devices, numDevices, titleIds, numTitleIds, detail, onlineOnly, broadcastingOnly };
    return getMany(userId, xuids, n, &f, callback, userData);
}

/* People is every other user the service knows; Favorites, those of them marked favourite. */
static int32_t getGroup(int32_t userId, int32_t group, const char16_t *owner, const Filters *f, ObjectResultCallback callback, intptr_t userData)
{
    const char16_t *members[UserCount];
    uint32_t n = 0;
    for (int i = 0; owner && i < UserCount; i++)
    {
        if (!wsame(users[i].xuid, owner) && (group == People || users[i].favorite))
        {
            members[n++] = users[i].xuid;
        }
    }
    return owner ? getMany(userId, members, n, f, callback, userData) : 0;
}

int32_t PresenceService_GetPresenceForSocialGroupAsync(int32_t userId, int32_t group, ObjectResultCallback callback, intptr_t userData)
{
    return getGroup(userId, group, users[0].xuid, &everything, callback, userData);
}

int32_t PresenceService_GetPresenceForSocialGroupAsyncEx(int32_t userId, int32_t group, const char16_t *owner,
    const uint32_t *devices, uint32_t numDevices, const uint32_t *titleIds, uint32_t numTitleIds, int32_t detail,
    uint8_t onlineOnly, uint8_t broadcastingOnly, ObjectResultCallback callback, intptr_t userData)
{
    Filters f = { devices, numDevices, titleIds, numTitleIds, detail, onlineOnly, broadcastingOnly };
    return getGroup(userId, group, owner, &f, callback, userData);
}

/* The stand-in has no service configuration to look strings up in: the presence string is the
 * presence id followed by its tokens. */
intptr_t PresenceService_CreatePresenceData(const char16_t *scid, const char16_t *presenceId, const char16_t **tokens, uint32_t n)
{
    if (!presenceId)
    {
        return 0;
    }
    Node *d = add(1);
    size_t length = wlen(presenceId);
    for (uint32_t i = 0; i < n; i++)
    {
        length += tokens[i] ? 1 + wlen(tokens[i]) : 0;
    }
    char16_t *presence = malloc((length + 1) * sizeof *presence);
    size_t at = wlen(presenceId);
    memcpy(presence, presenceId, at * sizeof *presence);
    for (uint32_t i = 0; i < n; i++)
    {
        if (tokens[i])
        {
            presence[at++] = ' ';
            memcpy(presence + at, tokens[i], wlen(tokens[i]) * sizeof *presence);
            at += wlen(tokens[i]);
        }
    }
    presence[at] = 0;
    d->str[0] = wdup(scid);
    d->str[1] = wdup(presenceId);
    d->str[2] = presence;
    return d->self;
}

int32_t PresenceService_SetPresenceAsync(int32_t userId, uint8_t isUserActiveInTitle, intptr_t presenceData, GenericActionCallback callback, intptr_t userData)
{
    if (!starts(userId, NULL, 0))
    {
        return 0;
    }
    setPresence(isUserActiveInTitle, presenceData ? N(presenceData)->str[2] : NULL);
    callback(0, userData);
    return 1;
}

/* The virtual keyboard is a device: its stand-in shows the prompt on standard error and reads the
 * typed line from standard input. An empty line keeps the default text; end of input cancels. */
int32_t VirtualKeyboardGetTextAsync(const char16_t *defaultText, const char16_t *title, const char16_t *description,
                                    int32_t scope, void (*callback)(int32_t, int32_t, const char16_t *))
{
    char *line = NULL;
    size_t capacity = 0;
    fputs("[virtual keyboard] ", stderr);
    put8(title);
    fputs(": ", stderr);
    put8(description);
    fputs(" [", stderr);
    put8(defaultText);
    fputs("]\n", stderr);
    if (getline(&line, &capacity, stdin) < 0)
    {
        callback(Canceled, 0, NULL);
    }
    else
    {
        line[strcspn(line, "\r\n")] = 0;
        char16_t *text = *line || !defaultText ? from8(line) : wdup(defaultText);
        callback(Completed, 0, text);
        free(text);
    }
    free(line);
    return 1;
}

int32_t InitializePlugin(int32_t creationFlags)
{
    return 0;
}

/* A game may call it each frame: the stand-in completes every call at once, so nothing is queued. */
int32_t UpdatePlugin(void)
{
    return 0;
}

void LogCallbackException(const char16_t *message)
{
    fputs("TextSystems: a callback threw: ", stderr);
    put8(message);
    fputc('\n', stderr);
}

#define STRING(name, i) const char16_t *name(intptr_t h) { return N(h)->str[i]; }
#define NUMBER(name, i) uint32_t name(intptr_t h) { return N(h)->num[i]; }
#define DATE(name) uint64_t name(intptr_t h) { return N(h)->date; }
#define DISPOSE(name) void name(intptr_t h) { dispose(h); }
#define LIST(prefix) uint32_t prefix##_Length(intptr_t h) { return N(h)->count; } \
    intptr_t prefix##_GetAt(intptr_t h, uint32_t i) { return i < N(h)->count ? N(h)->items[i] : 0; } \
    DISPOSE(prefix##_Dispose)

STRING(VerifyStringResult_FirstOffendingSubstring, 0)
NUMBER(VerifyStringResult_ResultCode, 0)
DISPOSE(VerifyStringResult_Dispose)
LIST(VerifyStringResultList)

STRING(PresenceData_ServiceConfigurationId, 0)
STRING(PresenceData_PresenceId, 1)
DISPOSE(PresenceData_Dispose)

STRING(PresenceRecord_XboxUserId, 0)
NUMBER(PresenceRecord_UserState, 0)
DISPOSE(PresenceRecord_Dispose)
LIST(PresenceRecordList)
LIST(PresenceRecord_PresenceTitleRecords)

intptr_t PresenceRecord_PresenceTitleRecords(intptr_t h)
{
    return N(h)->items[0];
}

STRING(PresenceTitleRecord_TitleName, 0)
STRING(PresenceTitleRecord_Presence, 1)
NUMBER(PresenceTitleRecord_TitleId, 0)
NUMBER(PresenceTitleRecord_IsTitleActive, 1)
NUMBER(PresenceTitleRecord_DeviceType, 2)
NUMBER(PresenceTitleRecord_TitleViewState, 3)
DATE(PresenceTitleRecord_LastModifiedDate)
DISPOSE(PresenceTitleRecord_Dispose)

intptr_t PresenceTitleRecord_BroadcastRecord(intptr_t h)
{
    return N(h)->count ? N(h)->items[0] : 0;
}

STRING(PresenceBroadcastRecord_BroadcastId, 0)
STRING(PresenceBroadcastRecord_Provider, 1)
STRING(PresenceBroadcastRecord_Session, 2)
DATE(PresenceBroadcastRecord_StartTime)
NUMBER(PresenceBroadcastRecord_ViewerCount, 0)
DISPOSE(PresenceBroadcastRecord_Dispose)
