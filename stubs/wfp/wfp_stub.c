/*
 * Stand-in for the Windows Filtering Platform (fwpuclnt.dll) and the Win32 calls WfpNative makes
 * beside it (iphlpapi, advapi32, kernel32), so the kill switch runs on Linux. The build copies
 * this one library under each name .NET probes for those DLLs (libfwpuclnt.so, libiphlpapi.so,
 * libadvapi32.so, libkernel32.so).
 *
 * It keeps one provider (with its owner data), one sublayer and the filters in a static store
 * that lives as long as the process, with the Windows SDK's 64-bit struct layouts and error
 * codes. A transaction snapshots the store and an abort puts the snapshot back. The SDDL call
 * keeps the SDDL text as the "descriptor", and every interface GUID is found with a LUID made
 * from it. WFP_STUB_DUMP=1 lists the store on stderr after each commit and abort.
 * The WfpStub* functions are for tests: list the store, reset it, fail a coming filter add, and
 * lose the adapter. Each copy is loaded on its own, so the adapter switch is called through the
 * iphlpapi name.
 */
#include <arpa/inet.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define FWP_E_FILTER_NOT_FOUND 0x80320003u
#define FWP_E_PROVIDER_NOT_FOUND 0x80320005u
#define FWP_E_SUBLAYER_NOT_FOUND 0x80320007u
#define FWP_E_ALREADY_EXISTS 0x80320009u
#define FWP_E_IN_USE 0x8032000Au
#define FWP_E_NO_TXN_IN_PROGRESS 0x8032000Du
#define FWP_E_TXN_IN_PROGRESS 0x8032000Eu
#define E_FAIL 0x80004005u
#define E_INVALIDARG 0x80070057u

// The Windows SDK's structs; wchar_t is 2 bytes there, so strings are uint16_t here.
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { uint16_t *name, *description; } DISPLAY_DATA;
typedef struct { uint32_t size; uint8_t *data; } BYTE_BLOB;
typedef struct VALUE {
    uint32_t type;
    union { uint8_t u8; uint16_t u16; uint32_t u32; uint64_t *u64; uint8_t *bytes16; BYTE_BLOB *sd; struct RANGE *range; };
} VALUE;
typedef struct RANGE { VALUE low, high; } RANGE;
typedef struct { GUID key; DISPLAY_DATA display; uint32_t flags, txnWait, pid; void *sid; uint16_t *user; int32_t kernel; } SESSION;
typedef struct { GUID key; DISPLAY_DATA display; uint32_t flags; BYTE_BLOB data; uint16_t *serviceName; } PROVIDER;
typedef struct { GUID key; DISPLAY_DATA display; uint32_t flags; GUID *provider; BYTE_BLOB data; uint16_t weight; } SUBLAYER;
typedef struct { GUID field; uint32_t match; VALUE value; } CONDITION;
typedef struct { uint32_t type; GUID filterType; } ACTION;
typedef struct {
    GUID key; DISPLAY_DATA display; uint32_t flags; GUID *provider; BYTE_BLOB data; GUID layer, subLayer;
    VALUE weight; uint32_t numConditions; CONDITION *conditions; ACTION action;
    union { uint64_t rawContext; GUID providerContextKey; }; GUID *reserved; uint64_t id; VALUE effectiveWeight;
} FILTER;
_Static_assert(sizeof(SESSION) == 72 && sizeof(PROVIDER) == 64 && sizeof(SUBLAYER) == 72, "layout");
_Static_assert(sizeof(CONDITION) == 40 && sizeof(FILTER) == 200, "layout");

// The store: values are kept as text, ready to list.
#define MAX_FILTERS 128
#define MAX_CONDITIONS 16
#define TEXT 160
typedef struct { char field[48], match[24], value[TEXT]; } StoredCondition;
typedef struct {
    GUID key, layer; int usesProvider; char name[TEXT], weight[24]; int permit, count;
    StoredCondition conditions[MAX_CONDITIONS];
} StoredFilter;
typedef struct {
    int hasProvider; GUID providerKey; uint32_t ownerSize; uint8_t owner[256]; char providerName[TEXT];
    int hasSubLayer, subLayerUsesProvider; GUID subLayerKey; uint16_t subLayerWeight;
    int filterCount; StoredFilter filters[MAX_FILTERS]; uint64_t lastId;
} Store;

static Store store, snapshot;
static int inTransaction, failFilterAddIn, adapterLost;

static const char *KnownNames[][2] = {
    {"c38d57d1-05a7-4c33-904f-7fbceee60e82", "ALE_AUTH_CONNECT_V4"},
    {"4a72393b-319f-44bc-84c3-ba54dcb3b6b4", "ALE_AUTH_CONNECT_V6"},
    {"e1cd9fe7-f4b5-4273-96c0-592e487b8650", "ALE_AUTH_RECV_ACCEPT_V4"},
    {"a3b42c97-9f04-4672-b87e-cee9c483257f", "ALE_AUTH_RECV_ACCEPT_V6"},
    {"a82acc24-4ee1-4ee1-b465-fd1d25cb10a4", "IPFORWARD_V4"},
    {"7b964818-19c7-493a-b71f-832c3684d28c", "IPFORWARD_V6"},
    {"632ce23b-5167-435c-86d7-e903684aa80c", "FLAGS"},
    {"af043a0a-b34d-4f86-979c-c90371af6e66", "ALE_USER_ID"},
    {"3971ef2b-623e-4f9a-8cb1-6e79b806b9a7", "IP_PROTOCOL"},
    {"0c1ba1af-5765-453f-af22-a8f791ac775b", "IP_LOCAL_PORT"},
    {"c35a604d-d22b-4e1a-91b4-68f674ee674b", "IP_REMOTE_PORT"},
    {"b235ae9a-1d64-49b8-a44c-5ff3d9095045", "IP_REMOTE_ADDRESS"},
    {"2d79133b-b390-45c6-8699-acaceaafa6cf", "IP_DESTINATION_ADDRESS"},
    {"4cd62a49-59c3-4969-b7f3-bda5d32890a4", "IP_LOCAL_INTERFACE"},
    {"1076b8a5-6323-4c5e-9810-e8d3fc9e6136", "IP_FORWARD_INTERFACE"},
};

// The GUID's known name, or the GUID itself.
static void NameOf(const GUID *g, char *out, size_t size)
{
    char text[40];
    snprintf(text, sizeof text, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", g->d1, g->d2, g->d3,
        g->d4[0], g->d4[1], g->d4[2], g->d4[3], g->d4[4], g->d4[5], g->d4[6], g->d4[7]);
    for (size_t i = 0; i < sizeof KnownNames / sizeof KnownNames[0]; i++)
        if (strcmp(text, KnownNames[i][0]) == 0) { snprintf(out, size, "%s", KnownNames[i][1]); return; }
    snprintf(out, size, "%s", text);
}

// UTF-16 (BMP) to UTF-8.
static void Utf8(const uint16_t *s, size_t length, char *out, size_t size)
{
    size_t n = 0;
    for (size_t i = 0; s && i < length && s[i] && n + 4 < size; i++) {
        uint16_t c = s[i];
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xc0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3f)); }
        else { out[n++] = (char)(0xe0 | c >> 12); out[n++] = (char)(0x80 | ((c >> 6) & 0x3f)); out[n++] = (char)(0x80 | (c & 0x3f)); }
    }
    out[n] = 0;
}

// A 32-bit value in a range is a host-ordered IPv4 address.
static void ValueText(const VALUE *v, int inRange, char *out, size_t size)
{
    char low[64], high[64];
    switch (v->type) {
    case 1: snprintf(out, size, "%u", v->u8); break;
    case 2: snprintf(out, size, "%u", v->u16); break;
    case 3:
        if (inRange) snprintf(out, size, "%u.%u.%u.%u", v->u32 >> 24, (v->u32 >> 16) & 255, (v->u32 >> 8) & 255, v->u32 & 255);
        else snprintf(out, size, "%u", v->u32);
        break;
    case 4: snprintf(out, size, "0x%016llx", (unsigned long long)*v->u64); break;
    case 11: inet_ntop(AF_INET6, v->bytes16, out, (socklen_t)size); break;
    case 14: strcpy(out, "sd:"); Utf8((const uint16_t *)v->sd->data, v->sd->size / 2, out + 3, size - 3); break;
    case 0x102:
        ValueText(&v->range->low, 1, low, sizeof low);
        ValueText(&v->range->high, 1, high, sizeof high);
        snprintf(out, size, "%s-%s", low, high);
        break;
    default: snprintf(out, size, "type%u", v->type);
    }
}

static void List(FILE *f)
{
    char owner[TEXT];
    if (store.hasProvider) {
        Utf8((const uint16_t *)store.owner, store.ownerSize / 2, owner, sizeof owner);
        fprintf(f, "provider owner=%s name=%s\n", owner, store.providerName);
    }
    if (store.hasSubLayer) fprintf(f, "sublayer weight=%u\n", store.subLayerWeight);
    for (int i = 0; i < store.filterCount; i++) {
        StoredFilter *x = &store.filters[i];
        char layer[48];
        NameOf(&x->layer, layer, sizeof layer);
        fprintf(f, "filter %s %s %s %s\n", layer, x->weight, x->permit ? "permit" : "block", x->name);
        for (int c = 0; c < x->count; c++)
            fprintf(f, "  %s %s %s\n", x->conditions[c].field, x->conditions[c].match, x->conditions[c].value);
    }
}

static void Dump(const char *what)
{
    const char *dump = getenv("WFP_STUB_DUMP");
    if (!dump || strcmp(dump, "1") != 0) return;
    fprintf(stderr, "wfp stub: %s; it holds %d filters\n", what, store.filterCount);
    List(stderr);
    fflush(stderr);
}

// ---- fwpuclnt
uint32_t FwpmEngineOpen0(const uint16_t *server, uint32_t authn, void *identity, const SESSION *session, void **engine)
{
    (void)server; (void)authn; (void)identity; (void)session;
    *engine = (void *)&store; // Any non-null handle.
    return 0;
}

uint32_t FwpmEngineClose0(void *engine) { (void)engine; return 0; }

uint32_t FwpmTransactionBegin0(void *engine, uint32_t flags)
{
    (void)engine; (void)flags;
    if (inTransaction) return FWP_E_TXN_IN_PROGRESS;
    snapshot = store;
    inTransaction = 1;
    return 0;
}

uint32_t FwpmTransactionCommit0(void *engine)
{
    (void)engine;
    if (!inTransaction) return FWP_E_NO_TXN_IN_PROGRESS;
    inTransaction = 0;
    Dump("committed");
    return 0;
}

uint32_t FwpmTransactionAbort0(void *engine)
{
    (void)engine;
    if (!inTransaction) return FWP_E_NO_TXN_IN_PROGRESS;
    store = snapshot;
    inTransaction = 0;
    Dump("aborted");
    return 0;
}

uint32_t FwpmProviderAdd0(void *engine, const PROVIDER *p, void *sd)
{
    (void)engine; (void)sd;
    if (store.hasProvider) return FWP_E_ALREADY_EXISTS;
    if (p->data.size > sizeof store.owner) return E_INVALIDARG;
    store.hasProvider = 1;
    store.providerKey = p->key;
    store.ownerSize = p->data.data ? p->data.size : 0;
    if (store.ownerSize) memcpy(store.owner, p->data.data, store.ownerSize);
    Utf8(p->display.name, SIZE_MAX, store.providerName, sizeof store.providerName);
    return 0;
}

// One block: the provider and its data (none when it was given none), freed by FwpmFreeMemory0.
uint32_t FwpmProviderGetByKey0(void *engine, const GUID *key, PROVIDER **provider)
{
    (void)engine;
    if (!store.hasProvider || memcmp(key, &store.providerKey, sizeof *key) != 0) return FWP_E_PROVIDER_NOT_FOUND;
    PROVIDER *p = calloc(1, sizeof *p + store.ownerSize);
    p->key = store.providerKey;
    p->data.size = store.ownerSize;
    p->data.data = store.ownerSize ? memcpy(p + 1, store.owner, store.ownerSize) : NULL;
    *provider = p;
    return 0;
}

uint32_t FwpmProviderDeleteByKey0(void *engine, const GUID *key)
{
    (void)engine;
    if (!store.hasProvider || memcmp(key, &store.providerKey, sizeof *key) != 0) return FWP_E_PROVIDER_NOT_FOUND;
    int inUse = store.hasSubLayer && store.subLayerUsesProvider;
    for (int i = 0; i < store.filterCount; i++) inUse |= store.filters[i].usesProvider;
    if (inUse) return FWP_E_IN_USE;
    store.hasProvider = 0;
    return 0;
}

uint32_t FwpmSubLayerAdd0(void *engine, const SUBLAYER *s, void *sd)
{
    (void)engine; (void)sd;
    if (store.hasSubLayer) return FWP_E_ALREADY_EXISTS;
    if (s->provider && (!store.hasProvider || memcmp(s->provider, &store.providerKey, sizeof(GUID)) != 0))
        return FWP_E_PROVIDER_NOT_FOUND;
    store.hasSubLayer = 1;
    store.subLayerUsesProvider = s->provider != NULL;
    store.subLayerKey = s->key;
    store.subLayerWeight = s->weight;
    return 0;
}

uint32_t FwpmSubLayerDeleteByKey0(void *engine, const GUID *key)
{
    (void)engine;
    if (!store.hasSubLayer || memcmp(key, &store.subLayerKey, sizeof *key) != 0) return FWP_E_SUBLAYER_NOT_FOUND;
    if (store.filterCount > 0) return FWP_E_IN_USE;
    store.hasSubLayer = 0;
    return 0;
}

uint32_t FwpmFilterAdd0(void *engine, const FILTER *f, void *sd, uint64_t *id)
{
    (void)engine; (void)sd;
    if (failFilterAddIn > 0 && --failFilterAddIn == 0) return E_FAIL;
    for (int i = 0; i < store.filterCount; i++)
        if (memcmp(&store.filters[i].key, &f->key, sizeof f->key) == 0) return FWP_E_ALREADY_EXISTS;
    if (!store.hasSubLayer || memcmp(&f->subLayer, &store.subLayerKey, sizeof f->subLayer) != 0) return FWP_E_SUBLAYER_NOT_FOUND;
    if (f->provider && (!store.hasProvider || memcmp(f->provider, &store.providerKey, sizeof(GUID)) != 0))
        return FWP_E_PROVIDER_NOT_FOUND;
    if (store.filterCount == MAX_FILTERS || f->numConditions > MAX_CONDITIONS) return E_INVALIDARG;

    StoredFilter *x = &store.filters[store.filterCount];
    memset(x, 0, sizeof *x);
    x->key = f->key;
    x->layer = f->layer;
    x->usesProvider = f->provider != NULL;
    x->permit = f->action.type == 0x1002;
    Utf8(f->display.name, SIZE_MAX, x->name, sizeof x->name);
    if (f->weight.type == 0) strcpy(x->weight, "auto");
    else ValueText(&f->weight, 0, x->weight, sizeof x->weight);
    x->count = (int)f->numConditions;
    for (int c = 0; c < x->count; c++) {
        const CONDITION *k = &f->conditions[c];
        static const char *Matches[] = {"equal", "greater", "less", "greater-or-equal", "less-or-equal", "range", "flags-all-set", "flags-any-set", "flags-none-set"};
        NameOf(&k->field, x->conditions[c].field, sizeof x->conditions[c].field);
        snprintf(x->conditions[c].match, sizeof x->conditions[c].match, "%s", k->match < 9 ? Matches[k->match] : "other");
        ValueText(&k->value, 0, x->conditions[c].value, sizeof x->conditions[c].value);
    }
    store.filterCount++;
    if (id) *id = ++store.lastId;
    return 0;
}

uint32_t FwpmFilterDeleteByKey0(void *engine, const GUID *key)
{
    (void)engine;
    for (int i = 0; i < store.filterCount; i++)
        if (memcmp(&store.filters[i].key, key, sizeof *key) == 0) {
            memmove(&store.filters[i], &store.filters[i + 1], (size_t)(store.filterCount - i - 1) * sizeof(StoredFilter));
            store.filterCount--;
            return 0;
        }
    return FWP_E_FILTER_NOT_FOUND;
}

void FwpmFreeMemory0(void **p) { free(*p); *p = NULL; }

// ---- iphlpapi: the adapter is found, with an IF_TYPE_PROPRIETARY_VIRTUAL (53) LUID.
uint32_t ConvertInterfaceGuidToLuid(const GUID *guid, uint64_t *luid)
{
    if (adapterLost) return 2; // ERROR_FILE_NOT_FOUND
    *luid = (53ull << 48) | ((uint64_t)(guid->d1 & 0xffffff) << 24);
    return 0;
}

// ---- advapi32: the "descriptor" is a copy of the SDDL text, freed by LocalFree.
int ConvertStringSecurityDescriptorToSecurityDescriptorW(const uint16_t *sddl, uint32_t revision, void **sd, uint32_t *size)
{
    if (revision != 1) { errno = EINVAL; return 0; }
    size_t n = 0;
    while (sddl[n]) n++;
    *size = (uint32_t)((n + 1) * 2);
    *sd = memcpy(malloc(*size), sddl, *size);
    return 1;
}

// ---- kernel32
void *LocalFree(void *p) { free(p); return NULL; }

// ---- for tests
int WfpStubList(char *buffer, int size)
{
    char *text = NULL;
    size_t length = 0;
    FILE *f = open_memstream(&text, &length);
    List(f);
    fclose(f);
    if (buffer && size > 0) snprintf(buffer, (size_t)size, "%s", text);
    free(text);
    return (int)length;
}

void WfpStubReset(void) { memset(&store, 0, sizeof store); inTransaction = failFilterAddIn = 0; }
void WfpStubFailFilterAdd(int nth) { failFilterAddIn = nth; }
void WfpStubLoseAdapter(int lost) { adapterLost = lost; }
