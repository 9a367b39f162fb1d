/*
 * Stand-in for the COM activation part of Windows' ole32.dll: CoRegisterClassObject keeps a
 * class factory per CLSID and CoCreateInstance asks that factory for the object.
 *
 * For a CLSID that is not registered, CoCreateInstance sets *ppv to NULL and returns S_OK: Mono
 * ends the process on a failure HRESULT there, while a null object makes it throw an exception
 * that the caller can catch, as an unregistered CLSID does on Windows.
 *
 * ComProxyWrap puts a native proxy in front of an interface pointer: Mono turns an interface
 * pointer of one of its own managed objects (a COM-callable wrapper) back into that object, which
 * then fails the cast to the caller's interface declaration; behind the proxy it makes a COM
 * wrapper (RCW) instead and calls the methods through the vtable as on Windows.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

typedef struct IClassFactory IClassFactory;
typedef struct {
    HRESULT (*QueryInterface)(IClassFactory *self, const GUID *riid, void **ppv);
    uint32_t (*AddRef)(IClassFactory *self);
    uint32_t (*Release)(IClassFactory *self);
    HRESULT (*CreateInstance)(IClassFactory *self, void *outer, const GUID *riid, void **ppv);
    HRESULT (*LockServer)(IClassFactory *self, int lock);
} IClassFactoryVtbl;
struct IClassFactory { const IClassFactoryVtbl *lpVtbl; };

#define S_OK 0
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define MAX_CLASSES 32

static struct { GUID clsid; IClassFactory *factory; } classes[MAX_CLASSES];
static uint32_t class_count;

HRESULT CoRegisterClassObject(const GUID *rclsid, IClassFactory *factory, uint32_t context, uint32_t flags, uint32_t *cookie)
{
    (void)context; (void)flags;
    if (class_count == MAX_CLASSES)
        return E_OUTOFMEMORY;
    factory->lpVtbl->AddRef(factory);
    classes[class_count].clsid = *rclsid;
    classes[class_count].factory = factory;
    *cookie = ++class_count;
    return S_OK;
}

HRESULT CoCreateInstance(const GUID *rclsid, void *outer, uint32_t context, const GUID *riid, void **ppv)
{
    (void)context;
    /* The newest registration of a CLSID wins. */
    for (uint32_t i = class_count; i-- > 0;) {
        if (memcmp(&classes[i].clsid, rclsid, sizeof(GUID)) == 0)
            return classes[i].factory->lpVtbl->CreateInstance(classes[i].factory, outer, riid, ppv);
    }
    *ppv = NULL;
    return S_OK;
}

/* The proxy: every slot past IUnknown's jumps to the same slot of the inner interface. */
typedef struct Unknown { void **lpVtbl; } Unknown;
typedef struct Proxy { void **lpVtbl; Unknown *inner; uint32_t refs; } Proxy;

#define PROXY_SLOTS 32
#if defined(__x86_64__)
#define FORWARD(i) \
    __asm__(".text\n.globl proxy_slot" #i "\n.hidden proxy_slot" #i "\nproxy_slot" #i ":\n" \
            "    mov 8(%rdi), %rdi\n    mov (%rdi), %rax\n    jmp *(8*" #i ")(%rax)\n"); \
    void proxy_slot##i(void);
#elif defined(__aarch64__)
#define FORWARD(i) \
    __asm__(".text\n.globl proxy_slot" #i "\n.hidden proxy_slot" #i "\nproxy_slot" #i ":\n" \
            "    ldr x0, [x0, #8]\n    ldr x16, [x0]\n    ldr x16, [x16, #(8*" #i ")]\n    br x16\n"); \
    void proxy_slot##i(void);
#else
#error "the proxy's forwarding slots are written for x86-64 and arm64 (aarch64)"
#endif
#define FORWARD8(a, b, c, d, e, f, g, h) FORWARD(a) FORWARD(b) FORWARD(c) FORWARD(d) FORWARD(e) FORWARD(f) FORWARD(g) FORWARD(h)
FORWARD(3) FORWARD(4) FORWARD(5) FORWARD(6) FORWARD(7)
FORWARD8(8, 9, 10, 11, 12, 13, 14, 15)
FORWARD8(16, 17, 18, 19, 20, 21, 22, 23)
FORWARD8(24, 25, 26, 27, 28, 29, 30, 31)

static const GUID IID_IUnknown = { 0, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
typedef HRESULT (*QueryInterfaceFn)(void *self, const GUID *riid, void **ppv);
typedef uint32_t (*RefFn)(void *self);

static uint32_t proxy_addref(Proxy *self) { return ++self->refs; }

static uint32_t proxy_release(Proxy *self)
{
    uint32_t refs = --self->refs;
    if (refs == 0) {
        ((RefFn)self->inner->lpVtbl[2])(self->inner);
        free(self);
    }
    return refs;
}

/* IUnknown is the proxy itself, so that the caller keeps one identity; other interfaces are
   the inner object's. */
static HRESULT proxy_query_interface(Proxy *self, const GUID *riid, void **ppv)
{
    if (memcmp(riid, &IID_IUnknown, sizeof(GUID)) == 0) {
        proxy_addref(self);
        *ppv = self;
        return S_OK;
    }
    return ((QueryInterfaceFn)self->inner->lpVtbl[0])(self->inner, riid, ppv);
}

static void *proxy_vtbl[PROXY_SLOTS] = {
    (void *)proxy_query_interface, (void *)proxy_addref, (void *)proxy_release,
    (void *)proxy_slot3, (void *)proxy_slot4, (void *)proxy_slot5, (void *)proxy_slot6, (void *)proxy_slot7,
    (void *)proxy_slot8, (void *)proxy_slot9, (void *)proxy_slot10, (void *)proxy_slot11,
    (void *)proxy_slot12, (void *)proxy_slot13, (void *)proxy_slot14, (void *)proxy_slot15,
    (void *)proxy_slot16, (void *)proxy_slot17, (void *)proxy_slot18, (void *)proxy_slot19,
    (void *)proxy_slot20, (void *)proxy_slot21, (void *)proxy_slot22, (void *)proxy_slot23,
    (void *)proxy_slot24, (void *)proxy_slot25, (void *)proxy_slot26, (void *)proxy_slot27,
    (void *)proxy_slot28, (void *)proxy_slot29, (void *)proxy_slot30, (void *)proxy_slot31,
};

/* Takes over the caller's reference to inner; NULL when out of memory. */
void *ComProxyWrap(Unknown *inner)
{
    Proxy *proxy = malloc(sizeof(Proxy));
    if (proxy == NULL)
        return NULL;
    proxy->lpVtbl = proxy_vtbl;
    proxy->inner = inner;
    proxy->refs = 1;
    return proxy;
}
