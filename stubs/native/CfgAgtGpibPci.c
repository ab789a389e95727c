/* Stand-in for the interface-configuration library of GPIB PCI cards (intfcfg\CfgAgtGpibPci.dll): cards from ACE_GPIB_PCI_BOARDS, none by default. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* Layout of the caller's GpibPciInterfaceInfo (HwConfigGpibPci.cs). */
typedef struct { int found; unsigned pnpVendorId, pnpModel, pnpSecId, pnpSerialNumber, pnpSerialNumberPrefix; } gpib_pci_info;

#define MAXCARDS 16
static gpib_pci_info cards[MAXCARDS];
static int ncards;

/* ACE_GPIB_PCI_BOARDS: one card per ';'-separated entry "vendorId,model,secId,serialNumber[,serialNumberPrefix]"
   (plug-and-play numbers, decimal or 0x-hex), e.g. "0x15bc,0x1101,0,1234". Read again at every initializeDll. */
int initializeDll(void)
{
    const char *env = getenv("ACE_GPIB_PCI_BOARDS");
    ncards = 0;
    if (!env) return 1;
    char *copy = strdup(env), *save = NULL;
    for (char *tok = strtok_r(copy, ";", &save); tok && ncards < MAXCARDS; tok = strtok_r(NULL, ";", &save)) {
        gpib_pci_info c = {1, 0, 0, 0, 0, 0};
        if (sscanf(tok, "%i,%i,%i,%i,%i", (int *)&c.pnpVendorId, (int *)&c.pnpModel, (int *)&c.pnpSecId,
                   (int *)&c.pnpSerialNumber, (int *)&c.pnpSerialNumberPrefix) >= 4)
            cards[ncards++] = c;
    }
    free(copy);
    return 1;
}

void uninitializeDll(void) { }

int getVersion(void) { return 1; }

int getInterfaceCount(void) { return ncards; }

/* 1 and the card's data for a valid index, else 0. */
int getInterfaceInfo(int index, gpib_pci_info *info)
{
    if (index < 0 || index >= ncards || !info) return 0;
    *info = cards[index];
    return 1;
}
