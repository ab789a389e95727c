/* Stand-in for the interface-configuration library of VXI FireWire (IEEE 1394) interfaces (intfcfg\CfgAgt8491.dll): interfaces from ACE_VXI_FIREWIRE_BOARDS, none by default. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* Layout of the caller's VxiFirewireInterfaceInfo (HwConfigVxiFirewire.cs). */
typedef struct { int boardNumber; unsigned cage_id_lo, cage_id_hi; } vxi_firewire_info;

#define MAXINTF 16
static vxi_firewire_info intfs[MAXINTF];
static int nintfs;

/* ACE_VXI_FIREWIRE_BOARDS: one interface per ';'-separated entry "board,cageIdLo,cageIdHi" (the mainframe's
   1394 id, decimal or 0x-hex), e.g. "0,0x1234,0x60". Read again at every initialize_dll. */
void initialize_dll(void)
{
    const char *env = getenv("ACE_VXI_FIREWIRE_BOARDS");
    nintfs = 0;
    if (!env) return;
    char *copy = strdup(env), *save = NULL;
    for (char *tok = strtok_r(copy, ";", &save); tok && nintfs < MAXINTF; tok = strtok_r(NULL, ";", &save)) {
        vxi_firewire_info f = {0, 0, 0};
        if (sscanf(tok, "%i,%i,%i", &f.boardNumber, (int *)&f.cage_id_lo, (int *)&f.cage_id_hi) == 3)
            intfs[nintfs++] = f;
    }
    free(copy);
}

void uninitialize_dll(void) { }

int getVersion(void) { return 1; }

int get_interface_count(void) { return nintfs; }

/* 1 and the interface's data for a valid index, else 0. */
int get_interface_info(int index, vxi_firewire_info *info)
{
    if (index < 0 || index >= nintfs || !info) return 0;
    *info = intfs[index];
    return 1;
}
