/*
 * Stand-in for the native imobiledevice library and the iOS devices behind it, for machines with
 * no iOS device. Not the real library: it holds only the functions that src/ calls, with the
 * signatures that src/libiMobileDevice.cs declares, and serves them from plain folders.
 *
 * $IDEVICE_STUB_DIR/<udid>/                 one connected device (udid: 40 hex characters)
 * $IDEVICE_STUB_DIR/<udid>/lockdown         Key=Value lines, the device's lockdown properties
 * $IDEVICE_STUB_DIR/<udid>/pairing          if present, lockdown waits on the pairing prompt
 * $IDEVICE_STUB_DIR/<udid>/passcode         if present, the device is passcode locked
 * $IDEVICE_STUB_DIR/<udid>/apps/<appid>/    an app's container; AFC paths such as
 *                                           "/Documents/a.txt" are inside it
 */
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

enum { IDEVICE_E_SUCCESS = 0, IDEVICE_E_INVALID_ARG = -1, IDEVICE_E_UNKNOWN_ERROR = -2, IDEVICE_E_NO_DEVICE = -3 };
enum { LOCKDOWN_E_SUCCESS = 0, LOCKDOWN_E_INVALID_ARG = -1, LOCKDOWN_E_PASSWORD_PROTECTED = -17,
       LOCKDOWN_E_PAIRING_DIALOG_RESPONSE_PENDING = -19, LOCKDOWN_E_INVALID_SERVICE = -27, LOCKDOWN_E_UNKNOWN_ERROR = -256 };
enum { HOUSE_ARREST_E_SUCCESS = 0, HOUSE_ARREST_E_INVALID_ARG = -1, HOUSE_ARREST_E_CONN_FAILED = -3 };
enum { AFC_E_SUCCESS = 0, AFC_E_UNKNOWN_ERROR = 1, AFC_E_INVALID_ARG = 7, AFC_E_OBJECT_NOT_FOUND = 8,
       AFC_E_OBJECT_IS_DIR = 9, AFC_E_IO_ERROR = 20 };
enum { IDEVICE_DEVICE_ADD = 1, IDEVICE_DEVICE_REMOVE = 2 };
enum { PLIST_STRING = 3, PLIST_DICT = 5 };

typedef struct { int event; const char *udid; int conn_type; } idevice_event_t;
typedef void (*idevice_event_cb_t)(idevice_event_t event, void *user_data);

typedef struct plist_node {
	int type;
	char *key;   /* the key under which a dict holds this node */
	char *str;
	struct plist_node *parent, **items;
	int count;
} plist_node;

typedef struct { char *dir; } device_t;                      /* idevice_t and lockdownd_client_t */
typedef struct { const char *name; int connected; } service_t; /* lockdownd_service_descriptor_t */
typedef struct { char *dir, *command, *appid, *root; } house_arrest_t;
typedef struct { char *root; } afc_t;

static char *dup_str(const char *s) { return s ? strdup(s) : NULL; }

static char *join(const char *a, const char *b)
{
	char *p = malloc(strlen(a) + strlen(b) + 2);
	sprintf(p, "%s/%s", a, b);
	return p;
}

static const char *devices_dir(void) { return getenv("IDEVICE_STUB_DIR"); }

static int is_udid(const char *name)
{
	if (strlen(name) != 40) return 0;
	for (const char *c = name; *c; c++)
		if (!strchr("0123456789abcdefABCDEF", *c)) return 0;
	return 1;
}

static int is_dir(const char *path)
{
	struct stat st;
	return stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

static int exists_in(const char *dir, const char *name)
{
	char *p = join(dir, name);
	int found = access(p, F_OK) == 0;
	free(p);
	return found;
}

/* The names in a folder that keep() accepts, as a NULL-terminated list; NULL when it can't be opened. */
static char **list_dir(const char *dir, int (*keep)(const char *dir, const char *name), int *count)
{
	DIR *d = dir ? opendir(dir) : NULL;
	if (!d) return NULL;
	char **list = calloc(1, sizeof(char *));
	int n = 0;
	struct dirent *e;
	while ((e = readdir(d))) {
		if (!keep(dir, e->d_name)) continue;
		list = realloc(list, (n + 2) * sizeof(char *));
		list[n++] = strdup(e->d_name);
		list[n] = NULL;
	}
	closedir(d);
	if (count) *count = n;
	return list;
}

static int is_device(const char *dir, const char *name)
{
	char *p = join(dir, name);
	int device = is_udid(name) && is_dir(p);
	free(p);
	return device;
}

static int is_entry(const char *dir, const char *name)
{
	(void)dir;
	return strcmp(name, ".") && strcmp(name, "..");
}

/* The connected devices' udids; NULL when the devices' folder is missing. */
static char **scan_devices(int *count) { return list_dir(devices_dir(), is_device, count); }

static void free_list(char **list)
{
	for (int i = 0; list && list[i]; i++) free(list[i]);
	free(list);
}

static int in_list(char **list, const char *s)
{
	for (int i = 0; list && list[i]; i++)
		if (!strcmp(list[i], s)) return 1;
	return 0;
}

/* ---- device events: a thread looks at the folder a few times a second ---- */

static pthread_t watcher;
static pthread_mutex_t watch_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t watch_wake = PTHREAD_COND_INITIALIZER;
static int watching, stopping;
static idevice_event_cb_t watch_cb;
static void *watch_data;

static void send_events(char **from, char **to, int type)
{
	for (int i = 0; to && to[i]; i++) {
		if (in_list(from, to[i])) continue;
		idevice_event_t ev = { type, to[i], 1 };
		watch_cb(ev, watch_data);
	}
}

static void *watch(void *unused)
{
	char **known = NULL;
	struct timespec t;
	pthread_mutex_lock(&watch_lock);
	while (!stopping) {
		clock_gettime(CLOCK_REALTIME, &t);
		t.tv_nsec += 200000000;
		if (t.tv_nsec >= 1000000000) { t.tv_sec++; t.tv_nsec -= 1000000000; }
		pthread_cond_timedwait(&watch_wake, &watch_lock, &t);
		if (stopping) break;
		pthread_mutex_unlock(&watch_lock);
		char **now = scan_devices(NULL);
		send_events(now, known, IDEVICE_DEVICE_REMOVE);
		send_events(known, now, IDEVICE_DEVICE_ADD);
		free_list(known);
		known = now;
		pthread_mutex_lock(&watch_lock);
	}
	pthread_mutex_unlock(&watch_lock);
	free_list(known);
	return unused;
}

int idevice_event_subscribe(idevice_event_cb_t callback, void *user_data)
{
	if (!callback) return IDEVICE_E_INVALID_ARG;
	pthread_mutex_lock(&watch_lock);
	int err = IDEVICE_E_SUCCESS;
	if (watching) {
		err = IDEVICE_E_INVALID_ARG;
	} else {
		watch_cb = callback;
		watch_data = user_data;
		stopping = 0;
		if (pthread_create(&watcher, NULL, watch, NULL) == 0) watching = 1;
		else err = IDEVICE_E_UNKNOWN_ERROR;
	}
	pthread_mutex_unlock(&watch_lock);
	return err;
}

int idevice_event_unsubscribe(void)
{
	pthread_mutex_lock(&watch_lock);
	int was = watching;
	stopping = 1;
	watching = 0;
	pthread_cond_signal(&watch_wake);
	pthread_mutex_unlock(&watch_lock);
	if (was && !pthread_equal(watcher, pthread_self())) pthread_join(watcher, NULL);
	return IDEVICE_E_SUCCESS;
}

/* ---- devices ---- */

int idevice_get_device_list(char ***devices, int *count)
{
	if (!devices || !count) return IDEVICE_E_INVALID_ARG;
	*devices = scan_devices(count);
	return *devices ? IDEVICE_E_SUCCESS : IDEVICE_E_NO_DEVICE;
}

int idevice_device_list_free(char **devices)
{
	free_list(devices);
	return IDEVICE_E_SUCCESS;
}

int idevice_new(device_t **device, const char *udid)
{
	if (!device || !udid) return IDEVICE_E_INVALID_ARG;
	*device = NULL;
	if (!devices_dir() || !is_device(devices_dir(), udid)) return IDEVICE_E_NO_DEVICE;
	*device = malloc(sizeof(device_t));
	(*device)->dir = join(devices_dir(), udid);
	return IDEVICE_E_SUCCESS;
}

int idevice_free(device_t *device)
{
	if (!device) return IDEVICE_E_INVALID_ARG;
	free(device->dir);
	free(device);
	return IDEVICE_E_SUCCESS;
}

/* ---- plist: dicts of strings; an item freed on its own leaves its dict first ---- */

static plist_node *new_node(int type, const char *str)
{
	plist_node *n = calloc(1, sizeof(plist_node));
	n->type = type;
	n->str = dup_str(str);
	return n;
}

static void dict_set(plist_node *dict, const char *key, const char *value)
{
	plist_node *item = new_node(PLIST_STRING, value);
	item->key = strdup(key);
	item->parent = dict;
	dict->items = realloc(dict->items, (dict->count + 1) * sizeof(plist_node *));
	dict->items[dict->count++] = item;
}

plist_node *plist_dict_get_item(plist_node *node, const char *key)
{
	if (!node || node->type != PLIST_DICT || !key) return NULL;
	for (int i = 0; i < node->count; i++)
		if (!strcmp(node->items[i]->key, key)) return node->items[i];
	return NULL;
}

void plist_get_string_val(plist_node *node, char **val)
{
	if (val) *val = node && node->type == PLIST_STRING ? dup_str(node->str) : NULL;
}

static void free_node(plist_node *node)
{
	for (int i = 0; i < node->count; i++) free_node(node->items[i]);
	free(node->items);
	free(node->key);
	free(node->str);
	free(node);
}

void plist_free(plist_node *node)
{
	if (!node) return;
	plist_node *parent = node->parent;
	if (parent) {
		for (int i = 0; i < parent->count; i++) {
			if (parent->items[i] != node) continue;
			memmove(parent->items + i, parent->items + i + 1, (parent->count - i - 1) * sizeof(plist_node *));
			parent->count--;
			break;
		}
	}
	free_node(node);
}

/* ---- lockdown ---- */

int lockdownd_client_new_with_handshake(device_t *device, device_t **client, const char *label)
{
	(void)label;
	if (!device || !client) return LOCKDOWN_E_INVALID_ARG;
	*client = NULL;
	if (exists_in(device->dir, "pairing")) return LOCKDOWN_E_PAIRING_DIALOG_RESPONSE_PENDING;
	if (exists_in(device->dir, "passcode")) return LOCKDOWN_E_PASSWORD_PROTECTED;
	*client = malloc(sizeof(device_t));
	(*client)->dir = strdup(device->dir);
	return LOCKDOWN_E_SUCCESS;
}

int lockdownd_client_free(device_t *client)
{
	return idevice_free(client) == IDEVICE_E_SUCCESS ? LOCKDOWN_E_SUCCESS : LOCKDOWN_E_INVALID_ARG;
}

/* Null domain and key answer the whole dict of <udid>/lockdown, as src/ asks for it. */
int lockdownd_get_value(device_t *client, const char *domain, const char *key, plist_node **value)
{
	(void)domain;
	if (!client || key || !value) return LOCKDOWN_E_INVALID_ARG;
	*value = NULL;
	char *path = join(client->dir, "lockdown");
	FILE *f = fopen(path, "r");
	free(path);
	if (!f) return LOCKDOWN_E_UNKNOWN_ERROR;
	*value = new_node(PLIST_DICT, NULL);
	char line[4096];
	while (fgets(line, sizeof line, f)) {
		line[strcspn(line, "\r\n")] = 0;
		char *eq = strchr(line, '=');
		if (!eq) continue;
		*eq = 0;
		dict_set(*value, line, eq + 1);
	}
	fclose(f);
	return LOCKDOWN_E_SUCCESS;
}

static const char *services[] = { "com.apple.mobile.house_arrest", "com.apple.afc" };

int lockdownd_start_service(device_t *client, const char *identifier, service_t **service)
{
	if (!client || !identifier || !service) return LOCKDOWN_E_INVALID_ARG;
	*service = NULL;
	for (size_t i = 0; i < sizeof services / sizeof *services; i++) {
		if (strcmp(services[i], identifier)) continue;
		*service = calloc(1, sizeof(service_t));
		(*service)->name = services[i];
		return LOCKDOWN_E_SUCCESS;
	}
	return LOCKDOWN_E_INVALID_SERVICE;
}

int lockdownd_service_descriptor_free(service_t *service)
{
	free(service);
	return LOCKDOWN_E_SUCCESS;
}

/* ---- house_arrest: a started service takes one connection, as on a device ---- */

int house_arrest_client_new(device_t *device, service_t *service, house_arrest_t **client)
{
	if (!device || !service || !client || strcmp(service->name, services[0])) return HOUSE_ARREST_E_INVALID_ARG;
	if (service->connected++) return HOUSE_ARREST_E_CONN_FAILED;
	*client = calloc(1, sizeof(house_arrest_t));
	(*client)->dir = strdup(device->dir);
	return HOUSE_ARREST_E_SUCCESS;
}

int house_arrest_client_free(house_arrest_t *client)
{
	if (!client) return HOUSE_ARREST_E_INVALID_ARG;
	free(client->dir);
	free(client->command);
	free(client->appid);
	free(client->root);
	free(client);
	return HOUSE_ARREST_E_SUCCESS;
}

int house_arrest_send_command(house_arrest_t *client, const char *command, const char *appid)
{
	if (!client || !command || !appid) return HOUSE_ARREST_E_INVALID_ARG;
	free(client->command);
	free(client->appid);
	client->command = strdup(command);
	client->appid = strdup(appid);
	return HOUSE_ARREST_E_SUCCESS;
}

/* Answers the last command: Status Complete and the app's container vended, or an Error. */
int house_arrest_get_result(house_arrest_t *client, plist_node **dict)
{
	if (!client || !dict || !client->command) return HOUSE_ARREST_E_INVALID_ARG;
	*dict = new_node(PLIST_DICT, NULL);
	char *apps = join(client->dir, "apps");
	char *container = join(apps, client->appid);
	free(apps);
	if (strcmp(client->command, "VendDocuments")) {
		dict_set(*dict, "Error", "UnknownCommand");
	} else if (!is_dir(container)) {
		dict_set(*dict, "Error", "ApplicationLookupFailed");
	} else {
		dict_set(*dict, "Status", "Complete");
		free(client->root);
		client->root = container;
		container = NULL;
	}
	free(container);
	free(client->command);
	client->command = NULL;
	return HOUSE_ARREST_E_SUCCESS;
}

/* ---- AFC, inside the vended container; file handles are the open file's descriptor + 1 ---- */

int afc_client_new_from_house_arrest_client(house_arrest_t *client, afc_t **afc_client)
{
	if (!client || !afc_client) return AFC_E_INVALID_ARG;
	*afc_client = NULL;
	if (!client->root) return AFC_E_UNKNOWN_ERROR;
	*afc_client = malloc(sizeof(afc_t));
	(*afc_client)->root = strdup(client->root);
	return AFC_E_SUCCESS;
}

int afc_client_free(afc_t *client)
{
	if (!client) return AFC_E_INVALID_ARG;
	free(client->root);
	free(client);
	return AFC_E_SUCCESS;
}

static int errno_to_afc(void)
{
	if (errno == ENOENT || errno == ENOTDIR) return AFC_E_OBJECT_NOT_FOUND;
	if (errno == EISDIR) return AFC_E_OBJECT_IS_DIR;
	return AFC_E_IO_ERROR;
}

int afc_read_directory(afc_t *client, const char *path, char ***list)
{
	if (!client || !path || !list) return AFC_E_INVALID_ARG;
	char *full = join(client->root, path);
	*list = list_dir(full, is_entry, NULL);
	free(full);
	return *list ? AFC_E_SUCCESS : errno_to_afc();
}

int afc_dictionary_free(char **dictionary)
{
	free_list(dictionary);
	return AFC_E_SUCCESS;
}

int afc_get_file_info(afc_t *client, const char *path, char ***info)
{
	if (!client || !path || !info) return AFC_E_INVALID_ARG;
	*info = NULL;
	char *full = join(client->root, path);
	struct stat st;
	int r = stat(full, &st);
	free(full);
	if (r != 0) return errno_to_afc();
	const char *fmt = S_ISDIR(st.st_mode) ? "S_IFDIR" : S_ISREG(st.st_mode) ? "S_IFREG" : "S_IFCHR";
	long long mtime = (long long)st.st_mtim.tv_sec * 1000000000LL + st.st_mtim.tv_nsec;
	char values[5][32];
	sprintf(values[0], "%lld", (long long)st.st_size);
	sprintf(values[1], "%lld", (long long)st.st_blocks);
	sprintf(values[2], "%lld", (long long)st.st_nlink);
	sprintf(values[3], "%lld", mtime);
	sprintf(values[4], "%lld", mtime); /* stat has no birth time; the mtime stands in for it */
	const char *pairs[] = { "st_size", values[0], "st_blocks", values[1], "st_nlink", values[2],
		"st_ifmt", fmt, "st_mtime", values[3], "st_birthtime", values[4] };
	int n = sizeof pairs / sizeof *pairs;
	*info = calloc(n + 1, sizeof(char *));
	for (int i = 0; i < n; i++) (*info)[i] = strdup(pairs[i]);
	return AFC_E_SUCCESS;
}

int afc_file_open(afc_t *client, const char *path, int mode, uint64_t *handle)
{
	static const int flags[] = { 0, O_RDONLY, O_RDWR | O_CREAT, O_WRONLY | O_CREAT | O_TRUNC,
		O_RDWR | O_CREAT | O_TRUNC, O_WRONLY | O_APPEND | O_CREAT, O_RDWR | O_APPEND | O_CREAT };
	if (!client || !path || !handle || mode < 1 || mode > 6) return AFC_E_INVALID_ARG;
	*handle = 0;
	char *full = join(client->root, path);
	int fd = open(full, flags[mode], 0644);
	free(full);
	if (fd < 0) return errno_to_afc();
	*handle = (uint64_t)fd + 1;
	return AFC_E_SUCCESS;
}

int afc_file_close(afc_t *client, uint64_t handle)
{
	if (!client || handle == 0) return AFC_E_INVALID_ARG;
	return close((int)(handle - 1)) == 0 ? AFC_E_SUCCESS : AFC_E_INVALID_ARG;
}

int afc_file_read(afc_t *client, uint64_t handle, char *data, uint32_t length, uint32_t *bytes_read)
{
	if (!client || handle == 0 || !data || !bytes_read) return AFC_E_INVALID_ARG;
	*bytes_read = 0;
	ssize_t n = read((int)(handle - 1), data, length);
	if (n < 0) return errno_to_afc();
	*bytes_read = (uint32_t)n;
	return AFC_E_SUCCESS;
}

int afc_file_write(afc_t *client, uint64_t handle, const char *data, uint32_t length, uint32_t *bytes_written)
{
	if (!client || handle == 0 || !data || !bytes_written) return AFC_E_INVALID_ARG;
	*bytes_written = 0;
	ssize_t n = write((int)(handle - 1), data, length);
	if (n < 0) return errno_to_afc();
	*bytes_written = (uint32_t)n;
	return AFC_E_SUCCESS;
}

int afc_file_seek(afc_t *client, uint64_t handle, int64_t offset, int whence)
{
	static const int whences[] = { SEEK_SET, SEEK_CUR, SEEK_END };
	if (!client || handle == 0 || whence < 0 || whence > 2) return AFC_E_INVALID_ARG;
	if (lseek((int)(handle - 1), offset, whences[whence]) < 0) return errno == EINVAL ? AFC_E_INVALID_ARG : AFC_E_IO_ERROR;
	return AFC_E_SUCCESS;
}

int afc_file_tell(afc_t *client, uint64_t handle, uint64_t *position)
{
	if (!client || handle == 0 || !position) return AFC_E_INVALID_ARG;
	off_t at = lseek((int)(handle - 1), 0, SEEK_CUR);
	if (at < 0) return AFC_E_IO_ERROR;
	*position = (uint64_t)at;
	return AFC_E_SUCCESS;
}
