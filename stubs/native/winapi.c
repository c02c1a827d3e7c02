/* Stand-in for the Windows calls the supervisor and launcher make (kernel32.dll OpenProcess,
   CloseHandle, QueryFullProcessImageName; ntdll.dll NtQueryInformationProcess class 60;
   iphlpapi.dll GetExtendedTcpTable), answered from /proc. Built only on non-Windows and reached
   through the <dllmap> lines in native/dllmap.config. */
#include <dirent.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { uint16_t Length, MaximumLength; uint16_t *Buffer; } UnicodeString;
typedef struct { uint32_t State, Address, Port, RemoteAddress, RemotePort, Pid; } TcpRow;

/* A handle is the process id itself; 0 means no such process. */
void *OpenProcess(int rights, int inherit, int pid) {
  char path[64]; snprintf(path, sizeof path, "/proc/%d", pid);
  return pid > 0 && access(path, F_OK) == 0 ? (void *)(intptr_t)pid : NULL;
}

int CloseHandle(void *handle) { return 1; }

/* UTF-8 to UTF-16; returns the number of units written (at most max). */
static int widen(const char *text, int length, uint16_t *out, int max) {
  int n = 0;
  for (int i = 0; i < length;) {
    unsigned c = (unsigned char)text[i], extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
    if (extra) c &= 0x3F >> extra;
    for (i++; extra-- && i < length; i++) c = c << 6 | ((unsigned char)text[i] & 0x3F);
    if (c >= 0x10000) { if (n + 2 > max) break; c -= 0x10000; out[n++] = 0xD800 | c >> 10; out[n++] = 0xDC00 | (c & 0x3FF); }
    else { if (n + 1 > max) break; out[n++] = c; }
  }
  return n;
}

int QueryFullProcessImageName(void *handle, int flags, uint16_t *name, int *size) {
  char path[64], target[PATH_MAX]; snprintf(path, sizeof path, "/proc/%d/exe", (int)(intptr_t)handle);
  ssize_t length = readlink(path, target, sizeof target);
  if (length <= 0 || *size <= 0) return 0;
  int n = widen(target, length, name, *size - 1);
  if (n >= *size - 1) return 0;
  name[n] = 0; *size = n;
  return 1;
}

/* Class 60 is the command line: a UNICODE_STRING followed by its text, each argument quoted. */
int NtQueryInformationProcess(void *handle, int klass, void *buffer, int length, int *returned) {
  char path[64], raw[32768], text[32768 + 8192]; int used = 0;
  if (klass != 60) return (int)0xC0000003;
  snprintf(path, sizeof path, "/proc/%d/cmdline", (int)(intptr_t)handle);
  FILE *file = fopen(path, "rb"); if (!file) return (int)0xC0000008;
  size_t count = fread(raw, 1, sizeof raw, file); fclose(file);
  for (size_t start = 0; start < count && used < (int)sizeof text - 4;) {
    size_t end = start; while (end < count && raw[end]) end++;
    if (used + (end - start) + 4 > sizeof text) break;
    if (used) text[used++] = ' ';
    text[used++] = '"'; memcpy(text + used, raw + start, end - start); used += end - start; text[used++] = '"';
    start = end + 1;
  }
  uint16_t wide[sizeof text]; int units = widen(text, used, wide, sizeof text);
  int needed = (int)sizeof(UnicodeString) + units * 2 + 2;
  if (returned) *returned = needed;
  if (length < needed || !buffer) return (int)0xC0000004;
  UnicodeString *s = buffer; s->Buffer = (uint16_t *)((char *)buffer + sizeof(UnicodeString));
  memcpy(s->Buffer, wide, units * 2); s->Buffer[units] = 0;
  s->Length = units * 2; s->MaximumLength = units * 2 + 2;
  return 0;
}

/* The owning pid of a socket inode, from the /proc/PID/fd links. */
static uint32_t owner(unsigned long inode) {
  char want[64], path[PATH_MAX], link[64]; snprintf(want, sizeof want, "socket:[%lu]", inode);
  DIR *procs = opendir("/proc"); struct dirent *p; uint32_t pid = 0;
  while (!pid && procs && (p = readdir(procs))) {
    if (p->d_name[0] < '0' || p->d_name[0] > '9') continue;
    snprintf(path, sizeof path, "/proc/%s/fd", p->d_name);
    DIR *fds = opendir(path); struct dirent *f;
    while (!pid && fds && (f = readdir(fds))) {
      snprintf(path, sizeof path, "/proc/%s/fd/%s", p->d_name, f->d_name);
      ssize_t n = readlink(path, link, sizeof link - 1);
      if (n > 0) { link[n] = 0; if (!strcmp(link, want)) pid = (uint32_t)atoi(p->d_name); }
    }
    if (fds) closedir(fds);
  }
  if (procs) closedir(procs);
  return pid;
}

/* Family 2 (IPv4), class 3 (listeners with owning pid): a row count, then the rows. The address
   keeps /proc's byte order, which is network order in memory; the port is stored swapped. */
unsigned GetExtendedTcpTable(void *table, int *size, int order, int family, int tableClass, unsigned reserved) {
  if (family != 2 || tableClass != 3) return 87;
  FILE *file = fopen("/proc/net/tcp", "r"); if (!file) return 1;
  TcpRow rows[512]; uint32_t count = 0; char line[512];
  if (!fgets(line, sizeof line, file)) { fclose(file); return 1; }
  while (count < 512 && fgets(line, sizeof line, file)) {
    unsigned address, port, state; unsigned long inode;
    if (sscanf(line, " %*d: %x:%x %*x:%*x %x %*s %*s %*s %*d %*d %lu", &address, &port, &state, &inode) != 4 || state != 0x0A) continue;
    rows[count++] = (TcpRow){ 2, address, ((port & 0xFF) << 8) | (port >> 8), 0, 0, owner(inode) };
  }
  fclose(file);
  int needed = 4 + (int)(count * sizeof(TcpRow));
  if (!table || *size < needed) { *size = needed; return 122; }
  memcpy(table, &count, 4); memcpy((char *)table + 4, rows, count * sizeof(TcpRow));
  *size = needed;
  return 0;
}
