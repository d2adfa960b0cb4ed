/* Stand-in for the Bluetooth driver BT_Socket.dll (GBFunc): there is no Bluetooth radio here.
   The devices are read from bt.txt in the working folder, one "<name> <MAC address> <authenticated 0/1>
   <present 0/1>" a line; without bt.txt there is no radio. Indexes count the present devices only.
   Commands: 9 radio present, 0 scan (number of devices), 2 name, 1 MAC address (by index, or by the name
   in param2), 4 authenticate, 6 authenticated (1) or not (-1), 7 busy (0 = not busy). */
#include <stdio.h>
#include <string.h>

#define MAX_DEV 32
struct device { char name[128], mac[64]; int auth, present; };

static int read_devices(struct device *d)
{
    FILE *f = fopen("bt.txt", "r");
    int n = 0;
    if (!f) return -1;
    while (n < MAX_DEV && fscanf(f, " %127s %63s %d %d", d[n].name, d[n].mac, &d[n].auth, &d[n].present) == 4) n++;
    fclose(f);
    return n;
}

static void write_devices(struct device *d, int n)
{
    FILE *f = fopen("bt.txt", "w");
    if (!f) return;
    for (int i = 0; i < n; i++) fprintf(f, "%s %s %d %d\n", d[i].name, d[i].mac, d[i].auth, d[i].present);
    fclose(f);
}

/* the device of a scan index (present devices only), or of the name given in name_bytes */
static int find(struct device *d, int n, int index, const unsigned char *name_bytes)
{
    int best = -1;
    for (int i = 0; i < n; i++) {
        if (!d[i].present) continue;
        if (name_bytes) {
            size_t len = strlen(d[i].name);
            if (memcmp(name_bytes, d[i].name, len) == 0 && (best < 0 || len > strlen(d[best].name))) best = i;
        } else if (index-- == 0) {
            return i;
        }
    }
    return best;
}

int GBFunc(int cmd, int index, char *buf, unsigned char *name_bytes)
{
    struct device d[MAX_DEV];
    int n = read_devices(d), i, count = 0;
    if (cmd == 9) return n < 0 ? 0 : 1;
    if (n < 0) return -1;
    if (cmd == 0) {
        for (i = 0; i < n; i++) count += d[i].present;
        return count;
    }
    if (cmd == 7) return 0;
    i = find(d, n, index, cmd == 1 ? name_bytes : NULL);
    if (i < 0) return -1;
    switch (cmd) {
    case 2:
        memcpy(buf, d[i].name, strlen(d[i].name));
        return (int)strlen(d[i].name);
    case 1:
        memcpy(buf, d[i].mac, strlen(d[i].mac));
        return (int)strlen(d[i].mac);
    case 4:
        d[i].auth = 1;
        write_devices(d, n);
        return 1;
    case 6:
        return d[i].auth ? 1 : -1;
    }
    return -1;
}
