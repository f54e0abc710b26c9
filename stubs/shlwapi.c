/*
 * Stand-in for shlwapi.dll's IsOS, built as libshlwapi.so for Mono. FileUtil asks for it by its
 * ordinal, "#437", so it is exported under that symbol name. It stands for the host's answer to
 * "is this a server edition of Windows": OS_ANYSERVER (29) is true when the environment
 * variable OS_ANYSERVER is 1, and every other question is false.
 */
#include <stdlib.h>
#include <string.h>

#define OS_ANYSERVER 29

int IsOS(unsigned int os) __asm__("\"#437\"");

int IsOS(unsigned int os) {
    const char *server = getenv("OS_ANYSERVER");
    return os == OS_ANYSERVER && server && strcmp(server, "1") == 0;
}
