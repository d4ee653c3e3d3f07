/* Stand-in for Windows' user32.dll, which Linux has not: MessageBox writes "caption: text" to
   standard error in place of a window and answers IDOK. */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>

#define IDOK 1

static void PutUtf16(const uint16_t *s)
{
   size_t length = 0;
   while (s[length]) {
      length++;
   }
   char out[4 * length + 1], *in = (char *)s, *o = out;
   size_t inLeft = 2 * length, outLeft = sizeof out;
   iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
   iconv(cd, &in, &inLeft, &o, &outLeft);
   iconv_close(cd);
   fwrite(out, 1, o - out, stderr);
}

int MessageBox(void *hWnd, const uint16_t *text, const uint16_t *caption, uint32_t type)
{
   PutUtf16(caption);
   fputs(": ", stderr);
   PutUtf16(text);
   fputc('\n', stderr);
   return IDOK;
}
