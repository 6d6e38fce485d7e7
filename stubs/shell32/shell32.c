/* A stand-in for Windows' shell32.dll: Mono loads it as libshell32.so for DllImport("shell32.dll"). */
#include <unistd.h>

/* Answers whether the effective user is root; int matches the 4-byte Win32 BOOL. */
int IsUserAnAdmin(void)
{
    return geteuid() == 0;
}
