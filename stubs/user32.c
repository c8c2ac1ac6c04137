/* Stand-in for MessageBoxW of Windows' user32.dll: prints the box as "caption: text" and, for a Yes/No
   box, reads the answer from standard input. Built as user32.dll.so, the name .NET looks for on Linux. */
#include <stdint.h>
#include <stdio.h>

/* Writes a UTF-16 string as UTF-8, joining surrogate pairs. */
static void put(const uint16_t *s)
{
    for (; *s; s++)
    {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) putchar(c);
        else if (c < 0x800) printf("%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else if (c < 0x10000) printf("%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
        else printf("%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
}

int MessageBoxW(void *owner, const uint16_t *text, const uint16_t *caption, unsigned type)
{
    char line[16];
    put(caption);
    fputs(": ", stdout);
    put(text);
    /* Only a Yes/No box (MB_YESNO) asks; any other is an OK box, answered IDOK (1). */
    if ((type & 0xF) != 4)
    {
        putchar('\n');
        fflush(stdout);
        return 1;
    }
    fputs(" [y/n] ", stdout);
    fflush(stdout);
    return fgets(line, sizeof line, stdin) && line[0] == 'y' ? 6 : 7;
}
