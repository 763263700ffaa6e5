/*
 * Stand-in for the game's native library "native" (absent from the sources). KPersist imports initk,
 * KRequest (KClient.cs) imports giv. These are own deterministic functions, holding no secret of anyone's:
 * initk fills the 32-byte Rijndael key and the 16-byte IV, giv fills a 16-byte IV from n and k.
 */
#include <stdint.h>

static uint32_t next(uint32_t *s)
{
    *s = *s * 1103515245u + 12345u;
    return *s >> 16;
}

void initk(unsigned char *k, unsigned char *i)
{
    uint32_t s = 20140601u;
    for (int n = 0; n < 32; n++) k[n] = (unsigned char)next(&s);
    for (int n = 0; n < 16; n++) i[n] = (unsigned char)next(&s);
}

void giv(unsigned char *i, int n, int k)
{
    uint32_t s = (uint32_t)n * 2654435761u ^ (uint32_t)k;
    for (int j = 0; j < 16; j++) i[j] = (unsigned char)next(&s);
}
