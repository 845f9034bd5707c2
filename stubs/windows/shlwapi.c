/* Stand-in for Windows' shlwapi.dll on Linux: SHCreateMemStream. The stream is this stand-in's own small
   struct, the length and a copy of the bytes; gdiplus.c's GdipCreateBitmapFromStream reads it. */
#include <stdlib.h>
#include <string.h>

struct memstream { unsigned int size; unsigned char data[]; };

struct memstream *SHCreateMemStream(const unsigned char *data, unsigned int size)
{
    struct memstream *s = malloc(sizeof *s + size);
    if (s == NULL)
        return NULL;
    s->size = size;
    memcpy(s->data, data, size);
    return s;
}
