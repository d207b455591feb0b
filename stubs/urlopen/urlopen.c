// Stand-in for the desktop's URL handler under Mono: Mono 6.8 gives up before it reaches xdg-open
// when it shell-executes a URL, so this preload lets a URL name the xdg-open on PATH.
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

// The URL inside a path such as "/some/dir/https://host/page", or NULL.
static const char *url_in(const char *path)
{
	const char *p = path ? strstr(path, "://") : NULL;
	if (!p)
		return NULL;
	while (p > path && p[-1] != '/')
		p--;
	return p;
}

static const char *opener(void)
{
	static char found[4096];
	char *path = getenv("PATH"), *copy, *dir, *save;
	if (found[0] || !path)
		return found;
	copy = strdup(path);
	for (dir = strtok_r(copy, ":", &save); dir; dir = strtok_r(NULL, ":", &save))
	{
		strncpy(found, dir, sizeof found - 10);
		strcat(found, "/xdg-open");
		if (((int (*)(const char *, int))dlsym(RTLD_NEXT, "access"))(found, X_OK) == 0)
			break;
		found[0] = 0;
	}
	free(copy);
	return found;
}

int access(const char *path, int mode)
{
	if (url_in(path))
		path = opener();
	return ((int (*)(const char *, int))dlsym(RTLD_NEXT, "access"))(path, mode);
}

int stat(const char *path, struct stat *buf)
{
	if (url_in(path))
		path = opener();
	return ((int (*)(const char *, struct stat *))dlsym(RTLD_NEXT, "stat"))(path, buf);
}

int stat64(const char *path, struct stat64 *buf)
{
	if (url_in(path))
		path = opener();
	return ((int (*)(const char *, struct stat64 *))dlsym(RTLD_NEXT, "stat64"))(path, buf);
}

int execve(const char *path, char *const argv[], char *const envp[])
{
	const char *url = url_in(path);
	if (url)
	{
		char *const args[] = { (char *)opener(), (char *)url, NULL };
		return ((int (*)(const char *, char *const[], char *const[]))dlsym(RTLD_NEXT, "execve"))(args[0], args, envp);
	}
	return ((int (*)(const char *, char *const[], char *const[]))dlsym(RTLD_NEXT, "execve"))(path, argv, envp);
}
