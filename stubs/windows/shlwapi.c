/* Stand-in for Windows' shlwapi.dll on Linux, for `--shot` only: SHCreateMemStream makes no stream.
   libgdiplus cannot read an image from a stream (GdipCreateBitmapFromStream is not implemented), so
   Gfx.LoadImage gives no image and the logo, sign and news images stay blank. */
#include <stddef.h>

void *SHCreateMemStream(const unsigned char *data, unsigned int size)
{
    (void)data;
    (void)size;
    return NULL;
}
