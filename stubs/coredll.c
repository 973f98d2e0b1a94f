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
#include <ftw.h>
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

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_ALREADY_EXISTS 183
#define STILL_ACTIVE 259
#define MAX_HANDLES 256

extern char **environ;

enum kind { H_FREE, H_MUTEX, H_PROCESS, H_EVENT, H_WINDOW, H_KEY };

struct handle
{
	enum kind kind;
	pid_t pid;
	int exited;
	int code;
	char name[PATH_MAX];
	char path[PATH_MAX];
};

typedef struct
{
	intptr_t hProcess;
	intptr_t hThread;
	int32_t ProcessId;
	int32_t ThreadId;
} ProcessInfo;

static struct handle handles[MAX_HANDLES];

/* Creates the folders on the way to the last slash of path. */
static void make_dirs(char *path)
{
	for (char *p = path + 1; *p; p++)
	{
		if (*p != '/') continue;
		*p = 0;
		mkdir(path, 0755);
		*p = '/';
	}
}

/* Builds the path of a file in the device folder, creating the folders on the way. */
static void device_path(char *out, const char *name)
{
	const char *dir = getenv("CE_DEVICE_DIR");
	snprintf(out, PATH_MAX, "%s/%s", (dir && *dir) ? dir : "device", name);
	make_dirs(out);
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

/* A named mutex held by a lock file until this process ends. */
intptr_t CreateMutex(void *attributes, int initialOwner, const char *name)
{
	char file[NAME_MAX + 1], path[PATH_MAX];
	snprintf(file, sizeof file, "mutex-%s", name ? name : "");
	device_path(path, file);
	int fd = open(path, O_RDWR | O_CREAT | O_CLOEXEC, 0644);
	if (fd < 0) return 0;
	int error = (flock(fd, LOCK_EX | LOCK_NB) != 0 && errno == EWOULDBLOCK) ? ERROR_ALREADY_EXISTS : 0;
	journal("CreateMutex %s%s", name ? name : "", error ? " already exists" : "");
	intptr_t h = new_handle(H_MUTEX, name);
	errno = error; /* the last error: Mono's Marshal.GetLastWin32Error reads errno */
	return h;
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
	if (h >= 1 && h <= MAX_HANDLES && handles[h - 1].kind != H_MUTEX) handles[h - 1].kind = H_FREE;
	return 1;
}

/* A small number kept in a text file of the device folder; fallback when there is none. */
static unsigned long read_number(const char *name, unsigned long fallback)
{
	char path[PATH_MAX];
	device_path(path, name);
	FILE *f = fopen(path, "r");
	if (!f) return fallback;
	long value;
	if (fscanf(f, "%li", &value) == 1) fallback = (unsigned long) value;
	fclose(f);
	return fallback;
}

static void write_number(const char *name, unsigned long value)
{
	char path[PATH_MAX];
	device_path(path, name);
	FILE *f = fopen(path, "w");
	if (!f) return;
	fprintf(f, "%lu\n", value);
	fclose(f);
}

int waveOutGetVolume(void *device, uint32_t *volume)
{
	*volume = (uint32_t) read_number("volume", 0xFFFFFFFFul);
	return 0;
}

int waveOutSetVolume(void *device, uint32_t volume)
{
	write_number("volume", volume);
	journal("waveOutSetVolume %u", volume);
	return 0;
}

/* The four timeout pairs: get and set action, and the file that holds the value. */
static const struct { int get, set; const char *name; } timeouts[] =
{
	{ 0xFC, 0xFB, "timeouts/BatteryIdle" },
	{ 0xFE, 0xFD, "timeouts/ExternalIdle" },
	{ 0x100, 0xFF, "timeouts/WakeupIdle" },
	{ 0x0E, 0x0F, "timeouts/ScreenSave" },
};

int SystemParametersInfo(int action, int uiParam, int *pvParam, int winIni)
{
	for (size_t i = 0; i < sizeof timeouts / sizeof timeouts[0]; i++)
	{
		if (action == timeouts[i].get) *pvParam = (int) read_number(timeouts[i].name, 0);
		if (action != timeouts[i].set) continue;
		write_number(timeouts[i].name, (unsigned int) uiParam);
		journal("SystemParametersInfo %s %d", timeouts[i].name + 9, uiParam);
	}
	return 1;
}

intptr_t CreateEvent(void *attributes, int manualReset, int initialState, const char *name)
{
	return new_handle(H_EVENT, name);
}

int EventModify(intptr_t h, int action)
{
	static const char *actions[] = { "", "PULSE", "RESET", "SET" };
	struct handle *e = get_handle(h, H_EVENT);
	if (!e || action < 1 || action > 3) return 0;
	journal("EventModify %s %s", e->name, actions[action]);
	return 1;
}

/* A window is the file windows/<title>; its content is its class name. */
intptr_t FindWindow(const char *className, const char *title)
{
	char file[PATH_MAX], path[PATH_MAX], cls[256] = "";
	if (!title) return 0;
	snprintf(file, sizeof file, "windows/%s", title);
	device_path(path, file);
	FILE *f = fopen(path, "r");
	if (!f) return 0;
	if (!fgets(cls, sizeof cls, f)) cls[0] = 0;
	fclose(f);
	cls[strcspn(cls, "\r\n")] = 0;
	if (className && strcmp(className, cls) != 0) return 0;
	for (int i = 0; i < MAX_HANDLES; i++)
		if (handles[i].kind == H_WINDOW && strcmp(handles[i].name, title) == 0) return i + 1;
	return new_handle(H_WINDOW, title);
}

int SendMessage(intptr_t h, int message, int wParam, int lParam)
{
	struct handle *w = get_handle(h, H_WINDOW);
	if (w) journal("SendMessage %s 0x%04X 0x%04X %d", w->name, message, wParam, lParam);
	return 0;
}

int BthGetMode(int *mode)
{
	*mode = (int) read_number("bluetooth", 0);
	return 0;
}

int BthSetMode(int mode)
{
	write_number("bluetooth", (unsigned int) mode);
	journal("BthSetMode %d", mode);
	return 0;
}

/* The registry: a key is a folder registry/<root>/<sub\key>, a value a file holding its 4-byte
 * type and then its data. Keys and values are matched ignoring case. */
static const char *roots[] = { "HKEY_CLASSES_ROOT", "HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE", "HKEY_USERS" };

static void narrow(const uint16_t *in, char *out, size_t size)
{
	size_t n = 0;
	for (; in && *in && n + 4 < size; in++)
	{
		if (*in < 0x80) out[n++] = (char) *in;
		else if (*in < 0x800)
		{
			out[n++] = (char) (0xC0 | (*in >> 6));
			out[n++] = (char) (0x80 | (*in & 0x3F));
		}
		else
		{
			out[n++] = (char) (0xE0 | (*in >> 12));
			out[n++] = (char) (0x80 | ((*in >> 6) & 0x3F));
			out[n++] = (char) (0x80 | (*in & 0x3F));
		}
	}
	out[n] = 0;
}

/* The key's name and folder under an open key or a root; 0 when hKey is neither. */
static int key_path(uint32_t hKey, const char *sub, char *name, char *path)
{
	char base[PATH_MAX], full[2 * PATH_MAX];
	struct handle *k = get_handle((intptr_t) hKey, H_KEY);
	if (hKey >= 0x80000000u && hKey <= 0x80000003u)
	{
		snprintf(name, PATH_MAX, "%s", roots[hKey - 0x80000000u]);
		snprintf(full, sizeof full, "registry/%s", name);
		device_path(base, full);
	}
	else if (k)
	{
		snprintf(name, PATH_MAX, "%s", k->name);
		snprintf(base, sizeof base, "%s", k->path);
	}
	else return 0;
	if (sub && *sub)
	{
		size_t used = strlen(name);
		snprintf(name + used, PATH_MAX - used, "\\%s", sub);
	}
	snprintf(full, sizeof full, "%s/%s", base, sub ? sub : "");
	resolve_path(full, path);
	return 1;
}

static int open_key(uint32_t hKey, const char *sub, int create, int *result, int *disposition)
{
	char name[PATH_MAX], path[PATH_MAX];
	struct stat st;
	if (!key_path(hKey, sub, name, path)) return ERROR_INVALID_HANDLE;
	int exists = stat(path, &st) == 0 && S_ISDIR(st.st_mode);
	if (!exists && !create) return ERROR_FILE_NOT_FOUND;
	if (!exists)
	{
		snprintf(path + strlen(path), PATH_MAX - strlen(path), "/");
		make_dirs(path);
		journal("RegCreateKeyExW %s", name);
	}
	if (disposition) *disposition = exists ? 2 : 1;
	intptr_t h = new_handle(H_KEY, name);
	if (h) snprintf(handles[h - 1].path, PATH_MAX, "%s", path);
	*result = (int) h;
	return 0;
}

int RegOpenKeyExW(uint32_t hKey, const uint16_t *subKey, int options, int sam, int *result)
{
	char sub[PATH_MAX];
	narrow(subKey, sub, sizeof sub);
	return open_key(hKey, sub, 0, result, NULL);
}

int RegCreateKeyExW(uint32_t hKey, const char *subKey, int reserved, const char *keyClass, int options,
	int sam, int *security, int *result, int *disposition)
{
	return open_key(hKey, subKey, 1, result, disposition);
}

/* The value's file in an open key or a root, and the value's display name. */
static int value_path(uint32_t hKey, const uint16_t *valueName, char *name, char *path)
{
	char value[NAME_MAX + 1];
	narrow(valueName, value, sizeof value);
	return key_path(hKey, value, name, path);
}

int RegQueryValueExW(uint32_t hKey, const uint16_t *valueName, int reserved, int *type, uint8_t *data, int *size)
{
	char name[PATH_MAX], path[PATH_MAX];
	if (!value_path(hKey, valueName, name, path)) return ERROR_INVALID_HANDLE;
	FILE *f = fopen(path, "rb");
	if (!f) return ERROR_FILE_NOT_FOUND;
	uint8_t buffer[65536];
	size_t n = fread(buffer, 1, sizeof buffer, f);
	fclose(f);
	if (n < 4) return ERROR_FILE_NOT_FOUND;
	memcpy(type, buffer, 4);
	if (data) memcpy(data, buffer + 4, (size_t) *size < n - 4 ? (size_t) *size : n - 4);
	*size = (int) (n - 4);
	return 0;
}

int RegSetValueExW(uint32_t hKey, const uint16_t *valueName, int reserved, int type, const uint8_t *data, int size)
{
	char name[PATH_MAX], path[PATH_MAX], shown[64] = "";
	if (!value_path(hKey, valueName, name, path)) return ERROR_INVALID_HANDLE;
	FILE *f = fopen(path, "wb");
	if (!f) return ERROR_FILE_NOT_FOUND;
	fwrite(&type, 4, 1, f);
	fwrite(data, 1, (size_t) size, f);
	fclose(f);
	if (type == 4 && size == 4) snprintf(shown, sizeof shown, "%d", *(const int32_t *) data);
	else for (int i = 0; i < size && i < 24; i++) sprintf(shown + 2 * i, "%02X", data[i]);
	journal("RegSetValueExW %s %d %s", name, type, shown);
	return 0;
}

int RegDeleteValueW(uint32_t hKey, const uint16_t *valueName)
{
	char name[PATH_MAX], path[PATH_MAX];
	if (!value_path(hKey, valueName, name, path)) return ERROR_INVALID_HANDLE;
	if (unlink(path) != 0) return ERROR_FILE_NOT_FOUND;
	journal("RegDeleteValueW %s", name);
	return 0;
}

static int remove_entry(const char *path, const struct stat *st, int flag, struct FTW *ftw)
{
	return remove(path);
}

int RegDeleteKeyW(uint32_t hKey, const uint16_t *subKey)
{
	char sub[PATH_MAX], name[PATH_MAX], path[PATH_MAX];
	narrow(subKey, sub, sizeof sub);
	if (!key_path(hKey, sub, name, path)) return ERROR_INVALID_HANDLE;
	if (access(path, F_OK) != 0) return ERROR_FILE_NOT_FOUND;
	nftw(path, remove_entry, 16, FTW_DEPTH | FTW_PHYS);
	journal("RegDeleteKeyW %s", name);
	return 0;
}

int RegCloseKey(uint32_t hKey)
{
	if (!get_handle((intptr_t) hKey, H_KEY)) return ERROR_INVALID_HANDLE;
	handles[hKey - 1].kind = H_FREE;
	return 0;
}
