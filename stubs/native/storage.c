/* Stand-in for the USB storage driver Storage.dll (GBFunc): there are no USB drives here.
   The drives are read from usb.txt in the working folder, one "<drive letter> <serial>" a line;
   without usb.txt the driver is missing (command 0 answers -1). */
#include <stdio.h>
#include <string.h>

static int read_drives(char letters[26], char serials[26][256])
{
    FILE *f = fopen("usb.txt", "r");
    int n = 0;
    if (!f) return -1;
    while (n < 26 && fscanf(f, " %c %255s", &letters[n], serials[n]) == 2) n++;
    fclose(f);
    return n;
}

int GBFunc(int cmd, int index, unsigned short *buf, int unused)
{
    char letters[26], serials[26][256];
    int n = read_drives(letters, serials);
    if (n < 0) return -1;
    switch (cmd) {
    case 0:   /* driver present */
        return 0;
    case 32:  /* number of drives, as one UTF-16 digit */
        buf[0] = '0' + n; buf[1] = 0;
        return n;
    case 33:  /* drive letter of a drive, as UTF-16 */
        if (index >= n) return -1;
        buf[0] = letters[index]; buf[1] = 0;
        return 1;
    case 34:  /* serial of a drive, as UTF-8 */
        if (index >= n) return -1;
        memset(buf, 0, 512);
        strncpy((char *)buf, serials[index], 511);
        return (int)strlen(serials[index]);
    case 36:  /* "0": the drive list is valid */
        memset(buf, 0, 512);
        ((char *)buf)[0] = '0';
        return 0;
    }
    return -1;
}
