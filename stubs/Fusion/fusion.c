/*
 * Stand-in for Windows' Fusion.dll, built as libFusion.so so that Mono's DllImport("Fusion.dll")
 * finds it. It is not the real GAC API: it implements only what src/Gac.cs calls, over Mono's GAC
 * folder tree GAC_ROOT/<Name>/<Version>_<Culture>_<PublicKeyToken>/.
 *
 * CreateAssemblyNameObject and CreateAssemblyEnum are exported; their objects are COM objects in
 * the IUnknown layout (first field points at the function table) for IAssemblyName and
 * IAssemblyEnum. Strings cross as UTF-16; names are kept as bytes, one per character.
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define GAC_ROOT "/usr/lib/mono/gac"

typedef int32_t HRESULT;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define E_INSUFFICIENT_BUFFER ((HRESULT)0x8007007A)

static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IAssemblyName = { 0xCD193BC0, 0xB4BC, 0x11D2, { 0x98, 0x33, 0x00, 0xC0, 0x4F, 0xC3, 0x1D, 0x2E } };
static const GUID IID_IAssemblyEnum = { 0x21B8916C, 0xF28E, 0x11D2, { 0xA4, 0x73, 0x00, 0xC0, 0x4F, 0x8E, 0xF4, 0x48 } };

/* The parts of an assembly's identity; NULL where not given. An empty culture is neutral. */
typedef struct {
	char *name, *version, *culture, *token;
} Identity;

/* The fields that both objects begin with: IUnknown's layout, the count and the interface. */
typedef struct {
	const void *const *vtbl;
	int refs;
	const GUID *iid;
} Object;

typedef struct {
	Object com;
	Identity id;
} AssemblyName;

typedef struct {
	Object com;
	Identity *entries;
	size_t count, next;
} AssemblyEnum;

static char *dup_part(const char *s, size_t n)
{
	char *r = malloc(n + 1);
	if (r) { memcpy(r, s, n); r[n] = 0; }
	return r;
}

static void free_identity(Identity *id)
{
	free(id->name); free(id->version); free(id->culture); free(id->token);
	memset(id, 0, sizeof *id);
}

static int copy_identity(Identity *to, const Identity *from)
{
	const char *const src[4] = { from->name, from->version, from->culture, from->token };
	char **dst[4] = { &to->name, &to->version, &to->culture, &to->token };
	for (int i = 0; i < 4; i++) {
		*dst[i] = src[i] ? strdup(src[i]) : NULL;
		if (src[i] && !*dst[i]) { free_identity(to); return 0; }
	}
	return 1;
}

static char *trimmed(const char *s, size_t n)
{
	while (n && (*s == ' ' || *s == '\t')) { s++; n--; }
	while (n && (s[n - 1] == ' ' || s[n - 1] == '\t')) n--;
	return dup_part(s, n);
}

/* "Name, Version=..., Culture=..., PublicKeyToken=..." with any part missing; other keys are
 * ignored. Culture=neutral is kept as the empty culture, as the GAC folder names write it. */
static int parse_display_name(const char *text, Identity *id)
{
	const char *end = strchr(text, ',');
	id->name = trimmed(text, end ? (size_t)(end - text) : strlen(text));
	if (!id->name) return 0;
	while (end) {
		const char *part = end + 1, *eq;
		end = strchr(part, ',');
		size_t len = end ? (size_t)(end - part) : strlen(part);
		if (!(eq = memchr(part, '=', len))) continue;
		char *key = trimmed(part, eq - part), *value = trimmed(eq + 1, part + len - eq - 1), **slot = NULL;
		if (!key || !value) { free(key); free(value); return 0; }
		if (!strcasecmp(key, "Version")) slot = &id->version;
		else if (!strcasecmp(key, "Culture")) slot = &id->culture;
		else if (!strcasecmp(key, "PublicKeyToken")) slot = &id->token;
		if (slot == &id->culture && !strcasecmp(value, "neutral")) value[0] = 0;
		free(key);
		if (slot) { free(*slot); *slot = value; } else free(value);
	}
	return 1;
}

static int part_matches(const char *wanted, const char *have)
{
	return !wanted || (have && !strcasecmp(wanted, have));
}

static int identity_matches(const Identity *filter, const Identity *id)
{
	return part_matches(filter->name, id->name) && part_matches(filter->version, id->version)
		&& part_matches(filter->culture, id->culture) && part_matches(filter->token, id->token);
}

static char *narrow(const WCHAR *s)
{
	size_t n = 0;
	while (s[n]) n++;
	char *r = malloc(n + 1);
	if (!r) return NULL;
	for (size_t i = 0; i <= n; i++) r[i] = s[i] < 256 ? (char)s[i] : '?';
	return r;
}

/* Copies text into a buffer of *size characters; reports the size needed, with the null. */
static HRESULT widen_into(const char *text, WCHAR *buf, DWORD *size)
{
	if (!size) return E_POINTER;
	DWORD needed = (DWORD)strlen(text) + 1, have = *size;
	*size = needed;
	if (!buf || have < needed) return E_INSUFFICIENT_BUFFER;
	for (DWORD i = 0; i < needed; i++) buf[i] = (unsigned char)text[i];
	return S_OK;
}

static HRESULT query_interface(Object *self, const GUID *iid, void **out)
{
	if (!out) return E_POINTER;
	if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) && memcmp(iid, self->iid, sizeof(GUID))) {
		*out = NULL;
		return E_NOINTERFACE;
	}
	self->refs++;
	*out = self;
	return S_OK;
}

static uint32_t add_ref(Object *self)
{
	return ++self->refs;
}

static HRESULT not_implemented(void)
{
	return E_NOTIMPL;
}

static uint32_t name_release(AssemblyName *self)
{
	int refs = --self->com.refs;
	if (!refs) { free_identity(&self->id); free(self); }
	return refs;
}

static HRESULT name_get_display_name(AssemblyName *self, WCHAR *buf, DWORD *size, DWORD flags)
{
	const Identity *id = &self->id;
	size_t len = strlen(id->name) + 64 + (id->version ? strlen(id->version) : 0)
		+ (id->culture ? strlen(id->culture) : 0) + (id->token ? strlen(id->token) : 0);
	char *text = malloc(len);
	if (!text) return E_OUTOFMEMORY;
	int at = snprintf(text, len, "%s", id->name);
	if ((flags & 0x1) && id->version) at += snprintf(text + at, len - at, ", Version=%s", id->version);
	if ((flags & 0x2) && id->culture) at += snprintf(text + at, len - at, ", Culture=%s", *id->culture ? id->culture : "neutral");
	if ((flags & 0x4) && id->token) snprintf(text + at, len - at, ", PublicKeyToken=%s", *id->token ? id->token : "null");
	HRESULT hr = widen_into(text, buf, size);
	free(text);
	return hr;
}

static HRESULT name_get_name(AssemblyName *self, DWORD *size, WCHAR *buf)
{
	return widen_into(self->id.name, buf, size);
}

static HRESULT name_get_version(AssemblyName *self, DWORD *high, DWORD *low)
{
	unsigned long v[4] = { 0, 0, 0, 0 };
	if (!high || !low) return E_POINTER;
	if (self->id.version) sscanf(self->id.version, "%lu.%lu.%lu.%lu", &v[0], &v[1], &v[2], &v[3]);
	*high = (DWORD)((v[0] & 0xFFFF) << 16 | (v[1] & 0xFFFF));
	*low = (DWORD)((v[2] & 0xFFFF) << 16 | (v[3] & 0xFFFF));
	return S_OK;
}

/* IAssemblyName's slots after IUnknown's, in declaration order: SetProperty, GetProperty,
 * Finalize, GetDisplayName, Reserved, GetName, GetVersion, IsEqual, Clone. */
static const void *const name_vtbl[] = {
	(void *)query_interface, (void *)add_ref, (void *)name_release,
	(void *)not_implemented, (void *)not_implemented, (void *)not_implemented,
	(void *)name_get_display_name, (void *)not_implemented, (void *)name_get_name,
	(void *)name_get_version, (void *)not_implemented, (void *)not_implemented,
};

static AssemblyName *new_name(void)
{
	AssemblyName *self = calloc(1, sizeof *self);
	if (self) { self->com.vtbl = name_vtbl; self->com.refs = 1; self->com.iid = &IID_IAssemblyName; }
	return self;
}

static uint32_t enum_release(AssemblyEnum *self)
{
	int refs = --self->com.refs;
	if (!refs) {
		for (size_t i = 0; i < self->count; i++) free_identity(&self->entries[i]);
		free(self->entries);
		free(self);
	}
	return refs;
}

static HRESULT enum_get_next_assembly(AssemblyEnum *self, void *reserved, AssemblyName **out, DWORD flags)
{
	(void)reserved; (void)flags;
	if (!out) return E_POINTER;
	*out = NULL;
	if (self->next >= self->count) return S_FALSE;
	AssemblyName *name = new_name();
	if (!name || !copy_identity(&name->id, &self->entries[self->next])) { free(name); return E_OUTOFMEMORY; }
	self->next++;
	*out = name;
	return S_OK;
}

static HRESULT enum_reset(AssemblyEnum *self)
{
	self->next = 0;
	return S_OK;
}

/* IAssemblyEnum's slots after IUnknown's: GetNextAssembly, Reset, Clone. */
static const void *const enum_vtbl[] = {
	(void *)query_interface, (void *)add_ref, (void *)enum_release,
	(void *)enum_get_next_assembly, (void *)enum_reset, (void *)not_implemented,
};

/* Reads one "<Version>_<Culture>_<PublicKeyToken>" folder name of an assembly's folder. */
static int parse_gac_folder(const char *name, const char *folder, Identity *id)
{
	const char *a = strchr(folder, '_'), *b = a ? strchr(a + 1, '_') : NULL;
	if (!b) return 0;
	id->name = strdup(name);
	id->version = dup_part(folder, a - folder);
	id->culture = dup_part(a + 1, b - a - 1);
	id->token = strdup(b + 1);
	if (id->name && id->version && id->culture && id->token) return 1;
	free_identity(id);
	return 0;
}

static HRESULT list_gac(AssemblyEnum *self, const Identity *filter)
{
	DIR *root = opendir(GAC_ROOT);
	struct dirent *n, *v;
	size_t capacity = 0;
	if (!root) return S_OK;
	while ((n = readdir(root))) {
		if (n->d_name[0] == '.' || !part_matches(filter->name, n->d_name)) continue;
		char path[4096];
		snprintf(path, sizeof path, "%s/%s", GAC_ROOT, n->d_name);
		DIR *versions = opendir(path);
		if (!versions) continue;
		while ((v = readdir(versions))) {
			Identity id = { 0 };
			if (v->d_name[0] == '.' || !parse_gac_folder(n->d_name, v->d_name, &id)) continue;
			if (!identity_matches(filter, &id)) { free_identity(&id); continue; }
			if (self->count == capacity) {
				Identity *grown = realloc(self->entries, (capacity = capacity * 2 + 16) * sizeof *grown);
				if (!grown) { free_identity(&id); closedir(versions); closedir(root); return E_OUTOFMEMORY; }
				self->entries = grown;
			}
			self->entries[self->count++] = id;
		}
		closedir(versions);
	}
	closedir(root);
	return S_OK;
}

/* Flag 1 (CANOF_PARSE_DISPLAY_NAME) parses a display name; otherwise the text is a simple name. */
HRESULT CreateAssemblyNameObject(AssemblyName **out, const WCHAR *text, DWORD flags, void *reserved)
{
	(void)reserved;
	if (!out || !text) return E_POINTER;
	*out = NULL;
	AssemblyName *self = new_name();
	char *narrowed = narrow(text);
	int ok = self && narrowed;
	if (ok && (flags & 1)) ok = parse_display_name(narrowed, &self->id);
	else if (ok) { self->id.name = narrowed; narrowed = NULL; }
	free(narrowed);
	if (!ok) { if (self) name_release(self); return E_OUTOFMEMORY; }
	*out = self;
	return S_OK;
}

/* Lists the GAC's entries, or those matching the parts that name gives. */
HRESULT CreateAssemblyEnum(AssemblyEnum **out, void *reserved, AssemblyName *name, DWORD flags, void *reserved2)
{
	static const Identity everything = { 0 };
	(void)reserved; (void)flags; (void)reserved2;
	if (!out) return E_POINTER;
	*out = NULL;
	AssemblyEnum *self = calloc(1, sizeof *self);
	if (!self) return E_OUTOFMEMORY;
	self->com.vtbl = enum_vtbl;
	self->com.refs = 1;
	self->com.iid = &IID_IAssemblyEnum;
	HRESULT hr = list_gac(self, name ? &name->id : &everything);
	if (hr != S_OK) { enum_release(self); return hr; }
	*out = self;
	return S_OK;
}
