/* Stands in for the host client's pcoem3.dll: the client's OEM strings by key or number, read from the "key=value" lines of
   a text file (the file PCOEM_STRINGS names, else pcoem-strings.txt beside this library); NULL for a key it does not list. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static const char *lookup(const char *key)
{
	static char path[4096];
	const char *file = getenv("PCOEM_STRINGS");
	if (!file) {
		Dl_info info;
		if (!dladdr((void *)lookup, &info))
			return NULL;
		snprintf(path, sizeof path, "%s", info.dli_fname);
		char *name = strrchr(path, '/');
		name = name ? name + 1 : path;
		snprintf(name, sizeof path - (name - path), "pcoem-strings.txt");
		file = path;
	}
	FILE *f = fopen(file, "r");
	if (!f)
		return NULL;
	char line[4096], *result = NULL;
	size_t n = strlen(key);
	while (!result && fgets(line, sizeof line, f))
		if (strncmp(line, key, n) == 0 && line[n] == '=') {
			line[strcspn(line, "\r\n")] = 0;
			result = strdup(line + n + 1);
		}
	fclose(f);
	return result;
}

/* The key comes as UTF-16 (CharSet.Unicode); the string goes back as the platform's narrow string, which Mono's
   PtrToStringAuto reads. */
const char *OEMGetStringW(const unsigned short *key)
{
	char k[256];
	int i = 0;
	for (; key[i] && i < 255; i++)
		k[i] = (char)key[i];
	k[i] = 0;
	return lookup(k);
}

const char *OEMGetProCallStringW(int id)
{
	char k[16];
	snprintf(k, sizeof k, "%d", id);
	return lookup(k);
}
