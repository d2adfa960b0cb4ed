/* Stand-in for the BIOS driver BIOSTPM.dll (GBTPMBIOS): there is no BIOS area here.
   bios.txt in the working folder holds the size of the area (0 or no file: unsupported);
   the area itself is kept in bios.bin. r_w: 2 = size, 1 = write the area, 0 = read it. */
#include <stdio.h>
#include <string.h>

int GBTPMBIOS(unsigned char *area, int r_w)
{
    int size = 0;
    FILE *f = fopen("bios.txt", "r");
    if (f) { if (fscanf(f, "%d", &size) != 1) size = 0; fclose(f); }
    if (size <= 0) return 0;
    switch (r_w) {
    case 2:
        return size;
    case 1:
        f = fopen("bios.bin", "wb");
        if (!f) return 0;
        fwrite(area, 1, size, f);
        fclose(f);
        return size;
    case 0:
        memset(area, 0, size);
        f = fopen("bios.bin", "rb");
        if (f) { size = (int)fread(area, 1, size, f); fclose(f); }
        return size;
    }
    return 0;
}
