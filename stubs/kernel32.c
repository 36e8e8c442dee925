/* Stand-in for kernel32's GetTickCount64, which Mono lacks: milliseconds since this machine booted.
   Built into libkernel32.so beside the exe, which PLATESPEC.exe.config maps kernel32.dll to. */
#include <time.h>

unsigned long long GetTickCount64(void) {
  struct timespec now;
  clock_gettime(CLOCK_BOOTTIME, &now);
  return now.tv_sec * 1000ULL + now.tv_nsec / 1000000;
}
