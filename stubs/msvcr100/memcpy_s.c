/* Stand-in for memcpy_s of msvcr100.dll, which has no Linux library: copies count bytes when they fit. */
#include <errno.h>
#include <string.h>

int memcpy_s(void *dest, unsigned long long destSize, const void *src, unsigned long long count)
{
    if (count == 0) return 0;
    if (dest == NULL) return EINVAL;
    if (src == NULL || destSize < count) { memset(dest, 0, destSize); return src == NULL ? EINVAL : ERANGE; }
    memcpy(dest, src, count);
    return 0;
}
