/* Linux only: the three symbols Photino.Native 4.0.22 takes from glibc 2.38 / GCC 13 that Debian 12
   (glibc 2.36, GCC 12) lacks. photino-compat.sh builds this beside Photino.Native.so. */
#include <stdlib.h>
#include <string.h>

long long __isoc23_strtoll(const char *s, char **end, int base) { return strtoll(s, end, base); }
unsigned long long __isoc23_strtoull(const char *s, char **end, int base) { return strtoull(s, end, base); }

/* std::string::_M_replace_cold(p, len1, s, len2, how_much): in-place replace when s lies inside the string. */
void _ZNSt7__cxx1112basic_stringIcSt11char_traitsIcESaIcEE15_M_replace_coldEPcmPKcmm(
    void *self, char *p, size_t len1, const char *s, size_t len2, size_t how_much)
{
    (void)self;
    if (len2 && len2 <= len1) memmove(p, s, len2);
    if (how_much && len1 != len2) memmove(p + len2, p + len1, how_much);
    if (len2 > len1)
    {
        if (s + len2 <= p + len1) memmove(p, s, len2);
        else if (s >= p + len1) memcpy(p, s + (len2 - len1), len2);
        else
        {
            size_t left = (size_t)(p + len1 - s);
            memmove(p, s, left);
            memcpy(p + left, p + len2, len2 - left);
        }
    }
}
