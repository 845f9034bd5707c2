/* Stand-in for Windows' gdiplus.dll on Linux: Debian's libgdiplus, which this library is linked to, does
   every Gdip* call but these two:
   - GdipCreateBitmapFromStream: libgdiplus reads no streams, so the bytes of shlwapi.c's stream go to a
     temporary file that libgdiplus's GdipCreateBitmapFromFile reads.
   - GdipNewPrivateFontCollection refuses: libgdiplus draws the fonts of a private collection as boxes,
     so the launcher takes its body font for headings. */
#include <stdlib.h>
#include <unistd.h>

struct memstream { unsigned int size; unsigned char data[]; };   /* as shlwapi.c makes it */

enum { Win32Error = 7, NotImplemented = 6 };
int GdipCreateBitmapFromFile(const unsigned short *path, void **bitmap);

int GdipCreateBitmapFromStream(const struct memstream *stream, void **bitmap)
{
    char name[] = "/tmp/dalsatec-image-XXXXXX";
    unsigned short path[sizeof name];
    int fd = mkstemp(name), status = Win32Error;
    if (fd < 0)
        return status;
    if (write(fd, stream->data, stream->size) == (ssize_t)stream->size)
    {
        for (size_t i = 0; i < sizeof name; i++)
            path[i] = (unsigned char)name[i];
        status = GdipCreateBitmapFromFile(path, bitmap);
    }
    close(fd);
    unlink(name);
    return status;
}

int GdipNewPrivateFontCollection(void **collection)
{
    *collection = NULL;
    return NotImplemented;
}
