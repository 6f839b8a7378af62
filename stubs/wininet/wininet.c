/*
 * Stand-in for wininet's InternetGetCookie off Windows, where there is no cookie store to read:
 * it finds no cookie. Built by the ThreeDML build with gcc as libwininet.so.
 */
#include <errno.h>

int InternetGetCookie(const char *url, const char *cookieName, char *cookieData, int *size)
{
    (void)url;
    (void)cookieName;
    if (cookieData != 0 && *size > 0)
        cookieData[0] = 0;
    *size = 0;
    errno = ENOENT;
    return 0;
}
