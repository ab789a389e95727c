/* Stand-in for the interface-configuration library of third-party (NI-488) GPIB boards (intfcfg\CfgAgtGpibNi488.dll): boards from ACE_GPIB_NI488_BOARDS, none by default. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* Layout of the caller's GpibNi488InterfaceInfo (HwConfigGpibNi488.cs). */
typedef struct { int boardNumber, primaryAddress, secondaryAddress, systemController; } gpib_ni488_info;

#define MAXBOARDS 16
static gpib_ni488_info boards[MAXBOARDS];
static int nboards;

/* ACE_GPIB_NI488_BOARDS: one board per ';'-separated entry "board,primaryAddress[,secondaryAddress[,systemController]]",
   e.g. "0,0,0,1;1,5". Read again at every initializeDll, as the real library rescans the machine. */
void initializeDll(void)
{
    const char *env = getenv("ACE_GPIB_NI488_BOARDS");
    nboards = 0;
    if (!env) return;
    char *copy = strdup(env), *save = NULL;
    for (char *tok = strtok_r(copy, ";", &save); tok && nboards < MAXBOARDS; tok = strtok_r(NULL, ";", &save)) {
        gpib_ni488_info b = {0, 0, 0, 1};
        if (sscanf(tok, "%d,%d,%d,%d", &b.boardNumber, &b.primaryAddress, &b.secondaryAddress, &b.systemController) >= 2)
            boards[nboards++] = b;
    }
    free(copy);
}

void uninitializeDll(void) { }

int getVersion(void) { return 1; }

int getInterfaceCount(void) { return nboards; }

/* 1 and the board's data for a valid index, else 0. */
int getInterfaceInfo(int index, gpib_ni488_info *info)
{
    if (index < 0 || index >= nboards || !info) return 0;
    *info = boards[index];
    return 1;
}
