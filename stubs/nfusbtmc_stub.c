/*
 * STAND-IN, not part of the program: Windows' kernel32.dll and setupapi.dll, NF's USBTMC device
 * driver and the instruments behind it, for running MELTETIX.Drivers.NFUSBTMC on Linux under Mono.
 * FGCommunication.dll.config (written by build.sh) maps kernel32.dll and setupapi.dll to this library.
 *
 * The instruments are the lines of a plain list named by NFUSBTMC_STUB_DEVICES:
 *     VID PID SERIAL MODEL VERSION MAKER...      (VID, PID: four hex digits; MAKER: rest of the line)
 * Each open instrument answers the SCPI commands of the updater's families; the firmware image it
 * receives is written beside the list as SERIAL.image.
 */
#include <ctype.h>
#include <errno.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_IO_INCOMPLETE 996
#define ERROR_IO_PENDING 997
#define WAIT_TIMEOUT 258
#define STATUS_PENDING 0x103
#define MAX_HANDLES 4096
#define MAX_LIST 64
#define BUSY_MS 1500

typedef struct { intptr_t Internal, InternalHigh; uint32_t Offset, OffsetHigh; intptr_t hEvent; } OVERLAPPED;
typedef struct { int cbSize; unsigned char InterfaceClassGuid[16]; int Flags; intptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;

static const unsigned char USBTMC_GUID[16] = { /* {565438f2-d211-4b0e-bcaf-8af299b6f4fa} as a GUID struct */
  0xf2, 0x38, 0x54, 0x56, 0x11, 0xd2, 0x0e, 0x4b, 0xbc, 0xaf, 0x8a, 0xf2, 0x99, 0xb6, 0xf4, 0xfa };

struct entry { char vid[8], pid[8], serial[64], model[32], version[32], maker[64], path[160]; };

struct device {
  struct entry id;
  char dir[512];
  unsigned char *msg; size_t msg_len, msg_cap;       /* bulk-out message being received, up to EOM */
  char answer[1024]; size_t answer_len;               /* bulk-in data waiting to be read */
  unsigned char *rd_buf; size_t rd_size; OVERLAPPED *rd_ov;    /* pending bulk-in read */
  unsigned char *int_buf; OVERLAPPED *int_ov;                 /* pending interrupt-in request */
  int notify_pending; unsigned char notify_stb, tag;
  int maint_enable, maint_cond;                       /* ZM237x maintenance register */
  int ques_event, ques_enable, ques_ptr;              /* questionable status register */
  int data_session, data_error, error;                /* EC: BEGIN..END, error queue (one entry) */
  long busy_until;
  unsigned char *image; size_t image_len;
};

enum { FREE, EVENT, DEVICE, DEVINFO };
static struct handle {
  int kind, manual, signaled;
  struct device *dev;
  struct entry *list; int count;
} handles[MAX_HANDLES];

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;

static long now_ms(void)
{
  struct timespec t;
  clock_gettime(CLOCK_MONOTONIC, &t);
  return t.tv_sec * 1000L + t.tv_nsec / 1000000L;
}

static int new_handle(int kind)
{
  for (int i = 1; i < MAX_HANDLES; i++) {
    if (handles[i].kind == FREE) {
      memset(&handles[i], 0, sizeof handles[i]);
      handles[i].kind = kind;
      return i;
    }
  }
  return -1;
}

static struct handle *get(intptr_t h, int kind)
{
  return (h > 0 && h < MAX_HANDLES && handles[h].kind == kind) ? &handles[h] : NULL;
}

/* ---- the device list ---- */

static const char *list_file(void)
{
  const char *f = getenv("NFUSBTMC_STUB_DEVICES");
  return f ? f : "";
}

static int read_list(struct entry *out, int max)
{
  FILE *f = fopen(list_file(), "r");
  char line[512];
  int n = 0;
  if (!f) return 0;
  while (n < max && fgets(line, sizeof line, f)) {
    struct entry *e = &out[n];
    int used = 0;
    if (line[0] == '#') continue;
    if (sscanf(line, "%7s %7s %63s %31s %31s %n", e->vid, e->pid, e->serial, e->model, e->version, &used) < 5) continue;
    snprintf(e->maker, sizeof e->maker, "%s", line + used);
    e->maker[strcspn(e->maker, "\r\n")] = 0;
    for (char *p = e->vid; *p; p++) *p = tolower(*p);
    for (char *p = e->pid; *p; p++) *p = tolower(*p);
    snprintf(e->path, sizeof e->path, "\\\\?\\usb#vid_%s&pid_%s#%s#{565438f2-d211-4b0e-bcaf-8af299b6f4fa}", e->vid, e->pid, e->serial);
    n++;
  }
  fclose(f);
  return n;
}

/* ---- events and overlapped completion ---- */

static void signal_event(intptr_t h)
{
  struct handle *e = get(h, EVENT);
  if (e) e->signaled = 1;
  pthread_cond_broadcast(&changed);
}

static void begin(OVERLAPPED *ov)
{
  ov->Internal = STATUS_PENDING;
  ov->InternalHigh = 0;
}

static void complete(OVERLAPPED *ov, size_t n)
{
  ov->Internal = 0;
  ov->InternalHigh = (intptr_t)n;
  signal_event(ov->hEvent);
}

static int pending(void)
{
  errno = ERROR_IO_PENDING;
  return 0;
}

/* ---- the instrument ---- */

static int status_byte(struct device *d)
{
  return ((d->maint_cond & d->maint_enable) ? 0x04 : 0) | ((d->ques_event & d->ques_enable) ? 0x08 : 0);
}

static void deliver_answer(struct device *d)
{
  if (!d->rd_ov || !d->answer_len) return;
  size_t n = d->answer_len < d->rd_size ? d->answer_len : d->rd_size;
  memcpy(d->rd_buf, d->answer, n);
  memmove(d->answer, d->answer + n, d->answer_len - n);
  d->answer_len -= n;
  OVERLAPPED *ov = d->rd_ov;
  d->rd_ov = NULL;
  complete(ov, n);
}

static void deliver_notification(struct device *d)
{
  if (!d->int_ov || !d->notify_pending) return;
  d->int_buf[0] = d->notify_stb;
  d->notify_pending = 0;
  OVERLAPPED *ov = d->int_ov;
  d->int_ov = NULL;
  complete(ov, 1);
}

static void answer(struct device *d, const char *fmt, ...)
{
  char text[256];
  va_list ap;
  va_start(ap, fmt);
  vsnprintf(text, sizeof text, fmt, ap);
  va_end(ap);
  size_t n = strlen(text);
  if (n > sizeof d->answer - d->answer_len) n = sizeof d->answer - d->answer_len;
  memcpy(d->answer + d->answer_len, text, n);
  d->answer_len += n;
  deliver_answer(d);
}

/* SCPI header match: each node of the header is the pattern node's short form (its upper-case
   letters) or its long form, in any case; a query keeps its '?'. */
static int is(const char *hdr, const char *pattern)
{
  while (*hdr && *pattern) {
    const char *he = hdr + strcspn(hdr, ":"), *pe = pattern + strcspn(pattern, ":");
    char shortform[32];
    size_t k = 0;
    for (const char *p = pattern; p < pe && k < sizeof shortform - 1; p++)
      if (!islower((unsigned char)*p)) shortform[k++] = *p;
    shortform[k] = 0;
    size_t hl = he - hdr, pl = pe - pattern;
    if (!((hl == pl && !strncasecmp(hdr, pattern, pl)) || (hl == k && !strncasecmp(hdr, shortform, k)))) return 0;
    hdr = *he ? he + 1 : he;
    pattern = *pe ? pe + 1 : pe;
  }
  return !*hdr && !*pattern;
}

/* A definite-length block "#<n><length><data>", optionally followed by a line feed. Whole: it holds
   data and as many bytes as it says. */
static int block(const unsigned char *p, size_t len, const unsigned char **data, size_t *data_len)
{
  *data = p; *data_len = 0;
  if (len < 2 || p[0] != '#' || p[1] < '1' || p[1] > '9') return 0;
  size_t digits = p[1] - '0', declared = 0;
  if (len < 2 + digits) return 0;
  for (size_t i = 0; i < digits; i++) {
    if (!isdigit(p[2 + i])) return 0;
    declared = declared * 10 + (p[2 + i] - '0');
  }
  *data = p + 2 + digits;
  *data_len = len - 2 - digits;
  if (*data_len == declared + 1 && (*data)[declared] == '\n') *data_len = declared;
  return declared > 0 && *data_len == declared;
}

static void keep_image(struct device *d, const unsigned char *data, size_t len, int append)
{
  if (!append) d->image_len = 0;
  d->image = realloc(d->image, d->image_len + len + 1);
  memcpy(d->image + d->image_len, data, len);
  d->image_len += len;
}

static void save_image(struct device *d)
{
  char path[700];
  snprintf(path, sizeof path, "%s/%s.image", d->dir, d->id.serial);
  FILE *f = fopen(path, "wb");
  if (!f) return;
  fwrite(d->image, 1, d->image_len, f);
  fclose(f);
}

static void questionable(struct device *d, int cond)
{
  d->ques_event |= cond & d->ques_ptr;
}

static void execute(struct device *d, const unsigned char *msg, size_t len)
{
  char hdr[64];
  size_t hl = 0;
  while (hl < len && hl < sizeof hdr - 1 && !isspace(msg[hl])) { hdr[hl] = msg[hl]; hl++; }
  hdr[hl] = 0;
  const unsigned char *param = msg + hl;
  size_t plen = len - hl;
  if (plen && *param == ' ') { param++; plen--; }
  const unsigned char *data;
  size_t data_len;
  int whole;

  if (is(hdr, "*IDN?")) answer(d, "%s,%s,%s,%s\n", d->id.maker, d->id.model, d->id.serial, d->id.version);
  else if (is(hdr, "*CLS")) { d->ques_event = 0; d->error = 0; }
  else if (is(hdr, ":INITiate:CONTinuous")) {}
  else if (is(hdr, ":DIAGnostic:STATus:MAINTenance:ENABle")) d->maint_enable = atoi((const char *)param);
  else if (is(hdr, ":DIAGnostic:STATus:MAINTenance:CONDition?")) answer(d, "%d\n", d->maint_cond);
  else if (is(hdr, ":DIAGnostic:LCDCOPy?"))
    answer(d, "%s %s  FIRMWARE UPDATE: %s\n", d->id.model, d->id.version,
      (d->maint_cond & 0x0100) ? "COMPLETE, RESTART" : (d->maint_cond & 0x0200) ? "CHECKSUM ERROR" : "READY");
  else if (is(hdr, ":DIAGnostic:DATA:BEGIN")) { d->data_session = 1; d->data_error = 0; d->image_len = 0; }
  else if (is(hdr, ":DIAGnostic:DATA:UPDate")) {
    whole = block(param, plen, &data, &data_len);
    if (d->data_session) {           /* EC: one piece of the image between BEGIN and END */
      if (!whole) d->data_error = 1;
      keep_image(d, data, data_len, 1);
    } else {                         /* ZM237x: the whole image at once */
      keep_image(d, data, data_len, 0);
      save_image(d);
      d->maint_cond = whole ? 0x0100 : 0x0200;
    }
  }
  else if (is(hdr, ":DIAGnostic:DATA:END")) {
    if (d->data_session && (d->data_error || !d->image_len)) d->error = -230;
    if (d->data_session) save_image(d);
    d->data_session = 0;
    d->busy_until = now_ms() + BUSY_MS;
  }
  else if (is(hdr, ":STATus:OPERation:CONDition?")) answer(d, "%d\n", now_ms() < d->busy_until ? 2 : 0);
  else if (is(hdr, ":SYSTem:ERRor?")) {
    if (d->error == -230) answer(d, "-230,\"Data corrupt or stale\"\n");
    else if (d->error) answer(d, "-113,\"Undefined header\"\n");
    else answer(d, "0,\"No error\"\n");
    d->error = 0;
  }
  else if (is(hdr, ":STATus:QUEStionable:PTRansition")) d->ques_ptr = atoi((const char *)param);
  else if (is(hdr, ":STATus:QUEStionable:NTRansition")) {}
  else if (is(hdr, ":STATus:QUEStionable:ENABle")) d->ques_enable = atoi((const char *)param);
  else if (is(hdr, ":STATus:QUEStionable?") || is(hdr, ":STATus:QUEStionable:EVENt?")) {
    answer(d, "%d\n", d->ques_event);
    d->ques_event = 0;
  }
  else if (is(hdr, ":DIAGnostic:TRACe:UPDate")) {
    if (plen >= 2 && param[0] == '1' && param[1] == ',') {
      whole = block(param + 2, plen - 2, &data, &data_len);
      keep_image(d, data, data_len, 0);
      save_image(d);
      questionable(d, whole ? 0x02 : 0x04);
    } else d->image_len = 0;
  }
  else if (is(hdr, ":DIAGnostic:ADJust:OFF")) {}
  else d->error = -113;
}

/* ---- kernel32 ---- */

int CreateFile(const char *name, uint32_t access, int share, void *security, uint32_t disposition, uint32_t flags, int tmpl)
{
  struct entry list[MAX_LIST];
  int n = read_list(list, MAX_LIST);
  for (int i = 0; i < n; i++) {
    if (strcasecmp(list[i].path, name)) continue;
    pthread_mutex_lock(&lock);
    int h = new_handle(DEVICE);
    if (h > 0) {
      struct device *d = calloc(1, sizeof *d);
      d->id = list[i];
      snprintf(d->dir, sizeof d->dir, "%s", list_file());
      char *slash = strrchr(d->dir, '/');
      if (slash) *slash = 0; else strcpy(d->dir, ".");
      d->ques_ptr = 0x7fff;
      handles[h].dev = d;
    }
    pthread_mutex_unlock(&lock);
    return h;
  }
  errno = ERROR_FILE_NOT_FOUND;
  return -1;
}

int CloseHandle(int h)
{
  pthread_mutex_lock(&lock);
  int ok = h > 0 && h < MAX_HANDLES && handles[h].kind != FREE;
  if (ok) {
    if (handles[h].dev) {
      free(handles[h].dev->msg);
      free(handles[h].dev->image);
      free(handles[h].dev);
    }
    free(handles[h].list);
    memset(&handles[h], 0, sizeof handles[h]);
  } else errno = ERROR_INVALID_HANDLE;
  pthread_mutex_unlock(&lock);
  return ok;
}

intptr_t CreateEvent(void *security, int manual, int initial, const char *name)
{
  pthread_mutex_lock(&lock);
  int h = new_handle(EVENT);
  if (h > 0) { handles[h].manual = manual; handles[h].signaled = initial; }
  pthread_mutex_unlock(&lock);
  return h > 0 ? h : 0;
}

int SetEvent(intptr_t h)
{
  pthread_mutex_lock(&lock);
  int ok = get(h, EVENT) != NULL;
  signal_event(h);
  pthread_mutex_unlock(&lock);
  return ok;
}

uint32_t WaitForMultipleObjects(uint32_t count, const intptr_t *hs, int all, int ms)
{
  struct timespec until;
  clock_gettime(CLOCK_REALTIME, &until);
  until.tv_sec += ms / 1000;
  until.tv_nsec += (ms % 1000) * 1000000L;
  if (until.tv_nsec >= 1000000000L) { until.tv_sec++; until.tv_nsec -= 1000000000L; }
  pthread_mutex_lock(&lock);
  for (;;) {
    for (uint32_t i = 0; i < count; i++) {
      struct handle *e = get(hs[i], EVENT);
      if (e && e->signaled) {
        if (!e->manual) e->signaled = 0;
        pthread_mutex_unlock(&lock);
        return i;
      }
    }
    if (ms == -1) pthread_cond_wait(&changed, &lock);
    else if (pthread_cond_timedwait(&changed, &lock, &until) == ETIMEDOUT) break;
  }
  pthread_mutex_unlock(&lock);
  return WAIT_TIMEOUT;
}

uint32_t WaitForSingleObject(intptr_t h, int ms)
{
  return WaitForMultipleObjects(1, &h, 0, ms);
}

int GetOverlappedResult(intptr_t file, OVERLAPPED *ov, int *transferred, int wait)
{
  pthread_mutex_lock(&lock);
  while (wait && ov->Internal == STATUS_PENDING) pthread_cond_wait(&changed, &lock);
  int done = ov->Internal != STATUS_PENDING;
  if (done && transferred) *transferred = (int)ov->InternalHigh;
  pthread_mutex_unlock(&lock);
  if (!done) errno = ERROR_IO_INCOMPLETE;
  return done;
}

int ReadFile(intptr_t h, unsigned char *buf, uint32_t size, int *read, OVERLAPPED *ov)
{
  pthread_mutex_lock(&lock);
  struct handle *hd = get(h, DEVICE);
  int ok = 0;
  if (!hd) errno = ERROR_INVALID_HANDLE;
  else {
    struct device *d = hd->dev;
    d->rd_buf = buf; d->rd_size = size; d->rd_ov = ov;
    begin(ov);
    deliver_answer(d);
    ok = ov->Internal != STATUS_PENDING;
    if (ok && read) *read = (int)ov->InternalHigh;
    if (!ok) pending();
  }
  pthread_mutex_unlock(&lock);
  return ok;
}

int DeviceIoControl(intptr_t h, uint32_t code, void *in, int in_size, void *out, int out_size, int *returned, OVERLAPPED *ov)
{
  pthread_mutex_lock(&lock);
  struct handle *hd = get(h, DEVICE);
  int ok = 1;
  if (!hd) { errno = ERROR_INVALID_HANDLE; pthread_mutex_unlock(&lock); return 0; }
  struct device *d = hd->dev;
  if (returned) *returned = 0;
  switch (code) {
  case 2293769: /* bulk-out: the data is the output buffer, DEVICE_WRITE.bEOM the input */
    if (d->msg_len + out_size > d->msg_cap) {
      d->msg_cap = (d->msg_len + out_size) * 2;
      d->msg = realloc(d->msg, d->msg_cap);
    }
    memcpy(d->msg + d->msg_len, out, out_size);
    d->msg_len += out_size;
    if (!in || ((unsigned char *)in)[0]) {
      execute(d, d->msg, d->msg_len);
      d->msg_len = 0;
    }
    if (returned) *returned = out_size;
    if (ov) complete(ov, out_size);
    break;
  case 2293784: /* interrupt-in: pends until a notification */
    d->int_buf = out; d->int_ov = ov;
    begin(ov);
    deliver_notification(d);
    if (ov->Internal == STATUS_PENDING) ok = pending();
    break;
  case 2293788: /* READ_STATUS_BYTE: the tag now, the status byte through interrupt-in */
    d->tag = d->tag >= 127 ? 2 : d->tag + 1;
    if (out_size > 0) ((unsigned char *)out)[0] = d->tag;
    if (returned) *returned = out_size;
    d->notify_stb = (unsigned char)status_byte(d);
    d->notify_pending = 1;
    deliver_notification(d);
    break;
  case 2293796: /* REN */
    break;
  case 2293816: /* abort bulk: drop the pending read and a partial message */
    d->rd_ov = NULL;
    d->msg_len = 0;
    break;
  case 2293820: /* abort interrupt-in */
    d->int_ov = NULL;
    break;
  default:
    errno = 1; /* ERROR_INVALID_FUNCTION */
    ok = 0;
  }
  pthread_mutex_unlock(&lock);
  return ok;
}

/* ---- setupapi ---- */

intptr_t SetupDiGetClassDevs(const unsigned char *guid, const char *enumerator, int hwnd, int flags)
{
  struct entry *list = calloc(MAX_LIST, sizeof *list);
  int n = memcmp(guid, USBTMC_GUID, 16) ? 0 : read_list(list, MAX_LIST);
  pthread_mutex_lock(&lock);
  int h = new_handle(DEVINFO);
  if (h > 0) { handles[h].list = list; handles[h].count = n; } else free(list);
  pthread_mutex_unlock(&lock);
  return h > 0 ? h : -1;
}

int SetupDiEnumDeviceInterfaces(intptr_t set, int devinfo, const unsigned char *guid, int index, SP_DEVICE_INTERFACE_DATA *data)
{
  pthread_mutex_lock(&lock);
  struct handle *s = get(set, DEVINFO);
  int ok = s && index >= 0 && index < s->count;
  if (ok) {
    memcpy(data->InterfaceClassGuid, guid, 16);
    data->Flags = 1; /* SPINT_ACTIVE */
    data->Reserved = index;
  } else errno = s ? ERROR_NO_MORE_ITEMS : ERROR_INVALID_HANDLE;
  pthread_mutex_unlock(&lock);
  return ok;
}

int SetupDiGetDeviceInterfaceDetail(intptr_t set, SP_DEVICE_INTERFACE_DATA *data, unsigned char *detail, int size, int *required, void *devinfo)
{
  pthread_mutex_lock(&lock);
  struct handle *s = get(set, DEVINFO);
  int ok = 0;
  if (!s || data->Reserved < 0 || data->Reserved >= s->count) errno = ERROR_INVALID_HANDLE;
  else {
    const char *path = s->list[data->Reserved].path;
    int need = 4 + (int)strlen(path) + 1; /* cbSize, then the path */
    if (required) *required = need;
    if (!detail || size < need) errno = ERROR_INSUFFICIENT_BUFFER;
    else { strcpy((char *)detail + 4, path); ok = 1; }
  }
  pthread_mutex_unlock(&lock);
  return ok;
}

int SetupDiDestroyDeviceInfoList(intptr_t set)
{
  pthread_mutex_lock(&lock);
  struct handle *s = get(set, DEVINFO);
  if (s) { free(s->list); s->kind = FREE; } else errno = ERROR_INVALID_HANDLE;
  pthread_mutex_unlock(&lock);
  return s != NULL;
}
