/*
 * Stand-in for the handheld's system libraries (coredll.dll, BthUtil.dll): a plain replacement
 * that lets AMTool run on this machine. It is no Windows CE; each called function does its work
 * on the device folder named by CE_DEVICE_DIR (default "device"), and each call that changes the
 * device or waits on it appends a line to the file "journal" there.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <spawn.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

#define ERROR_ALREADY_EXISTS 183
#define STILL_ACTIVE 259
#define MAX_HANDLES 256

extern char **environ;

enum kind { H_FREE, H_MUTEX, H_PROCESS };

struct handle
{
	enum kind kind;
	pid_t pid;
	int exited;
	int code;
	char name[PATH_MAX];
};

typedef struct
{
	intptr_t hProcess;
	intptr_t hThread;
	int32_t ProcessId;
	int32_t ThreadId;
} ProcessInfo;

static struct handle handles[MAX_HANDLES];
static int last_error;

/* Builds the path of a file in the device folder, creating the folders on the way. */
static void device_path(char *out, const char *name)
{
	const char *dir = getenv("CE_DEVICE_DIR");
	snprintf(out, PATH_MAX, "%s/%s", (dir && *dir) ? dir : "device", name);
	for (char *p = out + 1; *p; p++)
	{
		if (*p != '/') continue;
		*p = 0;
		mkdir(out, 0755);
		*p = '/';
	}
}

static void journal(const char *fmt, ...)
{
	char path[PATH_MAX];
	device_path(path, "journal");
	FILE *f = fopen(path, "a");
	if (!f) return;
	va_list ap;
	va_start(ap, fmt);
	vfprintf(f, fmt, ap);
	va_end(ap);
	fputc('\n', f);
	fclose(f);
}

static intptr_t new_handle(enum kind kind, const char *name)
{
	for (int i = 0; i < MAX_HANDLES; i++)
		if (handles[i].kind == H_FREE)
		{
			memset(&handles[i], 0, sizeof handles[i]);
			handles[i].kind = kind;
			snprintf(handles[i].name, PATH_MAX, "%s", name ? name : "");
			return i + 1;
		}
	return 0;
}

static struct handle *get_handle(intptr_t h, enum kind kind)
{
	if (h < 1 || h > MAX_HANDLES || handles[h - 1].kind != kind) return NULL;
	return &handles[h - 1];
}

/* Device paths use backslashes and ignore case: each part that does not exist as written is
 * matched against the folder's entries ignoring case. */
static void resolve_path(const char *in, char *out)
{
	char part[NAME_MAX + 1];
	size_t len = 0;
	out[0] = 0;
	if (in[0] == '\\' || in[0] == '/') strcpy(out, "/");
	while (*in)
	{
		while (*in == '\\' || *in == '/') in++;
		for (len = 0; *in && *in != '\\' && *in != '/' && len < NAME_MAX; in++) part[len++] = *in;
		part[len] = 0;
		if (!len) break;
		char candidate[PATH_MAX];
		snprintf(candidate, PATH_MAX, "%s%s", out, part);
		if (access(candidate, F_OK) != 0)
		{
			DIR *dir = opendir(*out ? out : ".");
			struct dirent *e;
			while (dir && (e = readdir(dir)))
				if (strcasecmp(e->d_name, part) == 0)
				{
					snprintf(part, sizeof part, "%s", e->d_name);
					break;
				}
			if (dir) closedir(dir);
		}
		size_t used = strlen(out);
		snprintf(out + used, PATH_MAX - used, "%s%s", part, *in ? "/" : "");
	}
}

int GetLastError(void)
{
	return last_error;
}

/* A named mutex held by a lock file until this process ends. */
intptr_t CreateMutex(void *attributes, int initialOwner, const char *name)
{
	char file[NAME_MAX + 1], path[PATH_MAX];
	snprintf(file, sizeof file, "mutex-%s", name ? name : "");
	device_path(path, file);
	int fd = open(path, O_RDWR | O_CREAT | O_CLOEXEC, 0644);
	if (fd < 0) return 0;
	last_error = (flock(fd, LOCK_EX | LOCK_NB) != 0 && errno == EWOULDBLOCK) ? ERROR_ALREADY_EXISTS : 0;
	journal("CreateMutex %s%s", name ? name : "", last_error ? " already exists" : "");
	return new_handle(H_MUTEX, name);
}

int CreateProcess(const char *image, const char *cmdLine, void *pa, void *ta, int inherit, int flags,
	void *env, void *dir, void *startInfo, ProcessInfo *pi)
{
	char path[PATH_MAX];
	pid_t pid;
	resolve_path(image ? image : "", path);
	char *argv[] = { path, (char *) cmdLine, NULL };
	if (!cmdLine || !*cmdLine) argv[1] = NULL;
	if (!*path || posix_spawn(&pid, path, NULL, NULL, argv, environ) != 0)
	{
		journal("CreateProcess %s failed", path);
		return 0;
	}
	journal("CreateProcess %s%s%s", path, argv[1] ? " " : "", argv[1] ? argv[1] : "");
	intptr_t h = new_handle(H_PROCESS, path);
	handles[h - 1].pid = pid;
	if (pi)
	{
		pi->hProcess = h;
		pi->hThread = 0;
		pi->ProcessId = pid;
		pi->ThreadId = 0;
	}
	return 1;
}

static void reap(struct handle *p, int options)
{
	int status;
	if (p->exited || waitpid(p->pid, &status, options) != p->pid) return;
	p->exited = 1;
	p->code = WIFEXITED(status) ? WEXITSTATUS(status) : 128 + WTERMSIG(status);
}

int WaitForSingleObject(intptr_t h, int milliseconds)
{
	struct handle *p = get_handle(h, H_PROCESS);
	if (!p) return -1;
	reap(p, 0);
	journal("WaitForSingleObject %s exited %d", p->name, p->code);
	return 0;
}

int GetExitCodeProcess(intptr_t h, int *code)
{
	struct handle *p = get_handle(h, H_PROCESS);
	if (!p) return 0;
	reap(p, WNOHANG);
	*code = p->exited ? p->code : STILL_ACTIVE;
	return 1;
}

int CloseHandle(intptr_t h)
{
	struct handle *p = get_handle(h, H_PROCESS);
	if (p && p->exited) p->kind = H_FREE;
	return 1;
}
