/*
 * Stand-in for the Windows Plug and Play manager calls (cfgmgr32.dll) that NativeTunDevice makes.
 * A device node is a file in the folder $CFGMGR32_DEVICES, named as the instance id with each '\'
 * as '#', holding "PROBLEM [PROBLEMSTATUS]". Found by Mono as libcfgmgr32.so on LD_LIBRARY_PATH.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define CR_SUCCESS 0
#define CR_NO_SUCH_DEVNODE 13
#define CR_NO_SUCH_VALUE 37
#define DN_STARTED 0x8
#define DN_HAS_PROBLEM 0x400

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; uint32_t id; } property_key;

static const property_key problem_status = { 0x4340a6c5, 0x93fa, 0x4706,
    { 0x97, 0x2c, 0x7b, 0x64, 0x80, 0x08, 0xa5, 0xa7 }, 12 };
static char nodes[64][512];
static unsigned int node_count;

/* Reads the node's file: 0 when it is gone, else 1 with the problem and whether a status is set. */
static int read_node(unsigned int node, unsigned int *problem, unsigned int *status, int *has_status)
{
    long values[2];
    if (node == 0 || node > node_count) return 0;
    FILE *file = fopen(nodes[node - 1], "r");
    if (file == NULL) return 0;
    int count = fscanf(file, "%li %li", &values[0], &values[1]);
    fclose(file);
    *problem = count >= 1 ? (unsigned int)values[0] : 0;
    *has_status = count == 2;
    *status = count == 2 ? (unsigned int)values[1] : 0;
    return 1;
}

unsigned int CM_Locate_DevNodeW(unsigned int *node, const uint16_t *id, unsigned int flags)
{
    const char *folder = getenv("CFGMGR32_DEVICES");
    char path[512];
    int length = snprintf(path, sizeof path, "%s/", folder ? folder : ".");
    for (; id != NULL && *id && length < (int)sizeof path - 1; id++) path[length++] = *id == '\\' ? '#' : (char)*id;
    path[length] = 0;
    FILE *file = fopen(path, "r");
    if (file == NULL) return CR_NO_SUCH_DEVNODE;
    fclose(file);
    for (*node = 1; *node <= node_count; (*node)++)
        if (strcmp(nodes[*node - 1], path) == 0) return CR_SUCCESS;
    if (node_count == 64) return CR_NO_SUCH_DEVNODE;
    strcpy(nodes[node_count++], path);
    *node = node_count;
    return CR_SUCCESS;
}

unsigned int CM_Get_DevNode_Status(unsigned int *status, unsigned int *problem, unsigned int node, unsigned int flags)
{
    unsigned int problem_status_value;
    int has_status;
    if (!read_node(node, problem, &problem_status_value, &has_status)) return CR_NO_SUCH_DEVNODE;
    *status = *problem != 0 ? DN_HAS_PROBLEM : DN_STARTED;
    return CR_SUCCESS;
}

unsigned int CM_Get_DevNode_PropertyW(unsigned int node, const property_key *key, unsigned int *type,
    unsigned int *value, unsigned int *size, unsigned int flags)
{
    unsigned int problem;
    int has_status;
    if (!read_node(node, &problem, value, &has_status)) return CR_NO_SUCH_DEVNODE;
    if (!has_status || memcmp(key, &problem_status, sizeof problem_status) != 0 || *size < 4) return CR_NO_SUCH_VALUE;
    *type = 24; /* DEVPROP_TYPE_NTSTATUS */
    *size = 4;
    return CR_SUCCESS;
}
