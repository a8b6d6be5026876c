/*
 * Stand-in for the Windows advapi32.dll calls of RegistryManager.Load and Unload, and for the
 * kernel32.dll GetCurrentProcess they use, built into libadvapi32.so beside Utilities.dll. The
 * privilege calls succeed. RegLoadKey mounts nothing: it remembers the name it was given when the
 * hive file can be read, and RegUnLoadKey forgets it again.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_PARAMETER 87

struct mount
{
    char *name;
    struct mount *next;
};

static struct mount *mounts;

int GetCurrentProcess(void)
{
    return -1;
}

int OpenProcessToken(int process, int desiredAccess, int *token)
{
    *token = 1;
    return 1;
}

int LookupPrivilegeValue(const char *systemName, const char *name, void *luid)
{
    return 1;
}

int AdjustTokenPrivileges(int token, int disableAll, void *newState, int length, int previousState, int returnLength)
{
    return 1;
}

int RegLoadKey(unsigned int key, const char *subKey, const char *file)
{
    FILE *hive = fopen(file, "rb");
    if (hive == NULL)
        return ERROR_FILE_NOT_FOUND;
    fclose(hive);

    struct mount *mount = malloc(sizeof *mount);
    mount->name = strdup(subKey);
    mount->next = mounts;
    mounts = mount;
    return 0;
}

/* Key names compare without regard to case, as Windows compares them. */
int RegUnLoadKey(unsigned int key, const char *subKey)
{
    for (struct mount **link = &mounts; *link != NULL; link = &(*link)->next)
    {
        if (strcasecmp((*link)->name, subKey) == 0)
        {
            struct mount *mount = *link;
            *link = mount->next;
            free(mount->name);
            free(mount);
            return 0;
        }
    }
    return ERROR_INVALID_PARAMETER;
}
