/* Stand-in for the Windows credential store (advapi32 CredReadW/CredWriteW/CredDeleteW/CredFree) and
   credential prompt (credui CredUIPromptForWindowsCredentialsW and the pack/unpack helpers): the store is
   a file ($JALLAVIK_CREDSTORE, else ~/.jallavik_credstore, one hex-encoded "target user secret" line per
   entry); the prompt reads user and password from standard input, an empty user cancels. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t WCHAR;
typedef struct { uint32_t lo, hi; } FILETIME;
typedef struct {
	uint32_t Flags, Type; WCHAR *TargetName, *Comment; FILETIME LastWritten;
	uint32_t CredentialBlobSize; uint8_t *CredentialBlob; uint32_t Persist, AttributeCount;
	void *Attributes; WCHAR *TargetAlias, *UserName;
} CREDENTIALW;
typedef struct { uint32_t cbSize; void *hwndParent; WCHAR *pszMessageText, *pszCaptionText; void *hbmBanner; } CREDUI_INFOW;

static size_t wlen(const WCHAR *s) { size_t n = 0; while (s && s[n]) n++; return n; }

static const char *store_path(void)
{
	static char path[4096];
	const char *env = getenv("JALLAVIK_CREDSTORE");
	if (env && *env) return env;
	snprintf(path, sizeof path, "%s/.jallavik_credstore", getenv("HOME") ? getenv("HOME") : ".");
	return path;
}

static void hex_put(FILE *f, const void *data, size_t n)
{
	const uint8_t *p = data;
	if (n == 0) fputc('-', f);
	for (size_t i = 0; i < n; i++) fprintf(f, "%02x", p[i]);
}

/* decodes one hex field of a line in place, returns its byte length */
static size_t hex_get(char *s)
{
	size_t n = 0;
	if (*s == '-') return 0;
	for (; s[2 * n] && s[2 * n + 1]; n++) { unsigned v; sscanf(s + 2 * n, "%2x", &v); ((uint8_t *)s)[n] = (uint8_t)v; }
	return n;
}

/* finds the entry for target; fills the fields of a copy of its line, returns 1 when found */
static int find_entry(const WCHAR *target, char *line, size_t size, char **user, size_t *ul, char **blob, size_t *bl)
{
	FILE *f = fopen(store_path(), "r");
	int found = 0;
	if (!f) return 0;
	while (!found && fgets(line, (int)size, f)) {
		char *t = strtok(line, " \n"), *u = strtok(NULL, " \n"), *b = strtok(NULL, " \n");
		if (!t || !u || !b) continue;
		size_t tl = hex_get(t);
		if (tl == wlen(target) * 2 && memcmp(t, target, tl) == 0) {
			*ul = hex_get(u); *bl = hex_get(b); *user = u; *blob = b; found = 1;
		}
	}
	fclose(f);
	return found;
}

/* rewrites the store without target's entry, then appends the given one when user is set */
static int rewrite(const WCHAR *target, const WCHAR *user, const uint8_t *blob, size_t bl)
{
	char tmp[4200], line[16384], want[2048] = "";
	FILE *in = fopen(store_path(), "r"), *out;
	int removed = 0;
	for (size_t i = 0; i < wlen(target) * 2 && i < 1000; i++) sprintf(want + 2 * i, "%02x", ((const uint8_t *)target)[i]);
	snprintf(tmp, sizeof tmp, "%s.tmp", store_path());
	if (!(out = fopen(tmp, "w"))) { if (in) fclose(in); return 0; }
	while (in && fgets(line, sizeof line, in)) {
		size_t n = strcspn(line, " ");
		if (n == strlen(want) && strncmp(line, want, n) == 0) { removed = 1; continue; }
		fputs(line, out);
	}
	if (in) fclose(in);
	if (user) {
		hex_put(out, target, wlen(target) * 2); fputc(' ', out);
		hex_put(out, user, wlen(user) * 2); fputc(' ', out);
		hex_put(out, blob, bl); fputc('\n', out);
	}
	fclose(out);
	rename(tmp, store_path());
	return removed;
}

int CredReadW(const WCHAR *target, uint32_t type, uint32_t flags, CREDENTIALW **credential)
{
	char line[16384], *user, *blob;
	size_t ul, bl, tl = (wlen(target) + 1) * 2;
	if (!find_entry(target, line, sizeof line, &user, &ul, &blob, &bl)) return 0;
	CREDENTIALW *c = calloc(1, sizeof *c + tl + ul + 2 + bl);
	uint8_t *p = (uint8_t *)(c + 1);
	c->Type = type; c->Persist = 2;
	c->TargetName = (WCHAR *)p; memcpy(p, target, tl); p += tl;
	c->UserName = (WCHAR *)p; memcpy(p, user, ul); p += ul + 2;
	c->CredentialBlob = p; memcpy(p, blob, bl); c->CredentialBlobSize = (uint32_t)bl;
	*credential = c;
	return 1;
}

int CredWriteW(const CREDENTIALW *credential, uint32_t flags)
{
	WCHAR empty = 0;
	rewrite(credential->TargetName, credential->UserName ? credential->UserName : &empty, credential->CredentialBlob, credential->CredentialBlobSize);
	return 1;
}

int CredDeleteW(const WCHAR *target, uint32_t type, uint32_t flags) { return rewrite(target, NULL, NULL, 0); }

void CredFree(void *buffer) { free(buffer); }

static void put_utf8(FILE *f, const WCHAR *s)
{
	for (; s && *s; s++) {
		unsigned c = *s;
		if (c < 0x80) fputc(c, f);
		else if (c < 0x800) { fputc(0xC0 | c >> 6, f); fputc(0x80 | (c & 0x3F), f); }
		else { fputc(0xE0 | c >> 12, f); fputc(0x80 | (c >> 6 & 0x3F), f); fputc(0x80 | (c & 0x3F), f); }
	}
}

/* reads one line from standard input as UTF-16 without its line end; returns its length */
static size_t read_line(WCHAR *out, size_t max)
{
	char buf[1024];
	size_t n = 0;
	if (!fgets(buf, sizeof buf, stdin)) return 0;
	for (unsigned char *p = (unsigned char *)buf; *p && *p != '\n' && *p != '\r' && n + 1 < max; n++) {
		if (*p < 0x80) out[n] = *p++;
		else if ((*p & 0xE0) == 0xC0) { out[n] = (WCHAR)((p[0] & 0x1F) << 6 | (p[1] & 0x3F)); p += 2; }
		else { out[n] = (WCHAR)((p[0] & 0x0F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F)); p += 3; }
	}
	out[n] = 0;
	return n;
}

/* packed buffer: user, then password, each a NUL-terminated UTF-16 string */
int CredPackAuthenticationBufferW(uint32_t flags, const WCHAR *user, const WCHAR *password, uint8_t *packed, uint32_t *size)
{
	uint32_t ul = (uint32_t)(wlen(user) + 1) * 2, pl = (uint32_t)(wlen(password) + 1) * 2;
	if (!packed || *size < ul + pl) { *size = ul + pl; return 0; }
	memcpy(packed, user, ul); memcpy(packed + ul, password, pl);
	*size = ul + pl;
	return 1;
}

int CredUnPackAuthenticationBufferW(uint32_t flags, const uint8_t *packed, uint32_t size, WCHAR *user, uint32_t *maxUser, WCHAR *domain, uint32_t *maxDomain, WCHAR *password, uint32_t *maxPassword)
{
	const WCHAR *u = (const WCHAR *)packed, *p = u + wlen(u) + 1;
	if (wlen(u) + 1 > *maxUser || wlen(p) + 1 > *maxPassword) return 0;
	memcpy(user, u, (wlen(u) + 1) * 2); memcpy(password, p, (wlen(p) + 1) * 2);
	if (domain && *maxDomain) domain[0] = 0;
	*maxUser = (uint32_t)wlen(u) + 1; *maxPassword = (uint32_t)wlen(p) + 1;
	if (maxDomain) *maxDomain = 1;
	return 1;
}

uint32_t CredUIPromptForWindowsCredentialsW(const CREDUI_INFOW *info, uint32_t authError, uint32_t *package, const void *inBuffer, uint32_t inSize, void **outBuffer, uint32_t *outSize, int *save, uint32_t flags)
{
	WCHAR user[512], password[512];
	fputs("[", stderr); put_utf8(stderr, info ? info->pszCaptionText : NULL); fputs("] ", stderr);
	put_utf8(stderr, info ? info->pszMessageText : NULL);
	fputs("\nUser", stderr);
	if (inBuffer) { fputs(" (", stderr); put_utf8(stderr, (const WCHAR *)inBuffer); fputs(")", stderr); }
	fputs(": ", stderr);
	if (read_line(user, 512) == 0) { fputs("\n", stderr); return 1223; /* ERROR_CANCELLED */ }
	fputs("Password: ", stderr);
	read_line(password, 512);
	uint32_t size = 0;
	CredPackAuthenticationBufferW(0, user, password, NULL, &size);
	*outBuffer = malloc(size);
	CredPackAuthenticationBufferW(0, user, password, *outBuffer, &size);
	*outSize = size;
	return 0;
}
