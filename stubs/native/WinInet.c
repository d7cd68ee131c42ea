/*
 * Stand-in for wininet.dll on Linux: only InternetSetOption, which the sign-in dialog's browser
 * calls to end the browser session before a sign-in. Mono loads it through the <dllmap> in
 * JalvaRa.dll.config.
 *
 * Mono's browser control keeps no session of its own, so ending it is done at once
 * (INTERNET_OPTION_END_BROWSER_SESSION answers TRUE); any other option is refused with
 * ERROR_INTERNET_INVALID_OPTION, as wininet does for an option it does not know.
 */
#include <errno.h>

#define INTERNET_OPTION_END_BROWSER_SESSION 42
#define ERROR_INTERNET_INVALID_OPTION 12009

int InternetSetOption(void *hInternet, int dwOption, void *lpBuffer, int dwBufferLength)
{
    if (dwOption == INTERNET_OPTION_END_BROWSER_SESSION && hInternet == 0)
        return 1;
    errno = ERROR_INTERNET_INVALID_OPTION;
    return 0;
}
