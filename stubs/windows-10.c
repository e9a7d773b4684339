/*
 * Stand-in for the Windows version. Preloaded into mono (LD_PRELOAD), uname() gives the real
 * answer with the release of Windows 10 22H2, so Environment.OSVersion reads build 19045.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <string.h>
#include <sys/utsname.h>

int uname(struct utsname *name) {
  int (*real)(struct utsname *) = (int (*)(struct utsname *))dlsym(RTLD_NEXT, "uname");
  int result = real(name);
  if (result == 0) strcpy(name->release, "10.0.19045");
  return result;
}
