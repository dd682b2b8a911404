/* Stand-in for the registry of coredll.dll, the device's system library. Keys are folders
   under REGISTRY_ROOT: HKEY_LOCAL_MACHINE is REGISTRY_ROOT/HKEY_LOCAL_MACHINE, and each '\'
   in a key's path is a '/'. Only RegDeleteKey, the one function the program calls, is here. */
#define _XOPEN_SOURCE 500
#include <ftw.h>
#include <stdint.h>
#include <stdio.h>
#include <sys/stat.h>

#define REGISTRY_ROOT "/registry"
#define HKEY_LOCAL_MACHINE 0x80000002u
#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6

static int remove_entry(const char *path, const struct stat *st, int flag, struct FTW *ftw)
{
	return remove(path);
}

/* Removes the key with all its subkeys. */
int RegDeleteKey(uintptr_t hkey, const char *subkeyName)
{
	char path[4096];
	char *p;
	struct stat st;

	if(hkey != HKEY_LOCAL_MACHINE)
		return ERROR_INVALID_HANDLE;
	snprintf(path, sizeof path, "%s/HKEY_LOCAL_MACHINE/%s", REGISTRY_ROOT, subkeyName);
	for(p = path; *p; p++)
		if(*p == '\\')
			*p = '/';
	if(stat(path, &st) != 0 || !S_ISDIR(st.st_mode))
		return ERROR_FILE_NOT_FOUND;
	nftw(path, remove_entry, 16, FTW_DEPTH | FTW_PHYS);
	return ERROR_SUCCESS;
}
