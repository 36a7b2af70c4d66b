/* Stand-in for the WibuKey native runtime WkWin32 (the dongle's driver), which cannot be had here:
   the C functions that src/WibuKey/API.cs imports, working on the emulated WIBU-BOX described in the
   text file named by the environment variable WIBUBOX, read anew on every call. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { unsigned ulSerial; } WKBSERIAL;
typedef struct { unsigned cSerials; WKBSERIAL awkbsn[16]; } WKBBOXLIST;
typedef struct { char szPort[32]; } WKBPORTNAME;
typedef struct { unsigned flCtrl, ulFirmCode, ulUserCode, ulDataLow, ulDataHigh; } WKBBOXENTRY;
typedef struct { WKBBOXENTRY awkbbxe[10]; } WKBBOXDATA;

enum { NO_RUNTIME = 1, NO_MORE_PORTS, NO_SUCH_PORT, NO_BOX, NO_ENTRY };

static int lastError;
static int nPorts;
static char ports[16][32];
static char boxPort[32];
static unsigned boxSerial; /* 0: no box plugged in */
static WKBBOXDATA box;

static int fail(int error)
{
    lastError = error;
    return 0;
}

/* Reads the dongle file; 0 when there is none. */
static int load(void)
{
    const char *path = getenv("WIBUBOX");
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[256], name[32];
    unsigned i, firm, user, low, high;

    nPorts = 0;
    boxSerial = 0;
    memset(&box, 0, sizeof box);
    if (!f)
        return fail(NO_RUNTIME);
    while (fgets(line, sizeof line, f)) {
        if (sscanf(line, "port %31s", name) == 1 && nPorts < 16)
            strcpy(ports[nPorts++], name);
        else if (sscanf(line, "box %31s %u", boxPort, &boxSerial) == 2)
            continue;
        else if (sscanf(line, "entry %u %u %u %u %u", &i, &firm, &user, &low, &high) == 5 && i < 10) {
            box.awkbbxe[i].ulFirmCode = firm;
            box.awkbbxe[i].ulUserCode = user;
            box.awkbbxe[i].ulDataLow = low;
            box.awkbbxe[i].ulDataHigh = high;
        }
    }
    fclose(f);
    return 1;
}

static int listed(const char *port)
{
    for (int i = 0; i < nPorts; i++)
        if (strcmp(ports[i], port) == 0)
            return 1;
    return 0;
}

static int plugged(const char *port)
{
    return boxSerial && strcmp(boxPort, port) == 0;
}

void *WkbAccess2(const char *pszSystem, unsigned flCtrl)
{
    return load() ? (void *)1 : NULL;
}

int WkbEnumPorts2(void *hwkbsys, unsigned flCtrl, unsigned iPort, WKBPORTNAME *pwkbpn)
{
    if (!load())
        return 0;
    if (iPort >= (unsigned)nPorts)
        return fail(NO_MORE_PORTS);
    strcpy(pwkbpn->szPort, ports[iPort]);
    return 1;
}

int WkbListPort2(void *hwkbsys, unsigned flCtrl, const char *pszPort, WKBBOXLIST *pwkbbxl)
{
    if (!load())
        return 0;
    if (!listed(pszPort))
        return fail(NO_SUCH_PORT);
    memset(pwkbbxl, 0, sizeof *pwkbbxl);
    if (plugged(pszPort))
        pwkbbxl->awkbsn[pwkbbxl->cSerials++].ulSerial = boxSerial;
    return 1;
}

int WkbListBox2(void *hwkbsys, unsigned flCtrl, const char *pszPort, const WKBSERIAL *pwkbsn, WKBBOXDATA *pwkbbd)
{
    if (!load())
        return 0;
    if (!boxSerial || pwkbsn->ulSerial != boxSerial)
        return fail(NO_BOX);
    *pwkbbd = box;
    return 1;
}

void *WkbOpen2(void *hwkbsys, unsigned flCtrl, const char *pszPort, unsigned ulFirmCode, unsigned ulUserCode)
{
    if (!load())
        return NULL;
    if (!plugged(pszPort))
        return fail(NO_BOX), NULL;
    for (intptr_t i = 0; i < 10; i++)
        if (box.awkbbxe[i].ulFirmCode == ulFirmCode && box.awkbbxe[i].ulUserCode == ulUserCode)
            return (void *)(i + 1);
    return fail(NO_ENTRY), NULL;
}

int WkbClose2(void *hwkbe)
{
    return hwkbe ? 1 : fail(NO_ENTRY);
}

int WkbGetLastError(void)
{
    return lastError;
}
