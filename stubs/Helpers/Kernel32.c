/*
 * Stand-in for the Windows kernel32 function that the CD writer needs and Mono lacks:
 * GetDiskFreeSpaceA answers the free and total space of the file system that holds the given
 * root folder (the CD writer stand-in is a folder), in clusters of the file system's block size.
 */
#include <stdint.h>
#include <string.h>
#include <sys/statvfs.h>

#define BYTES_PER_SECTOR 512

static uint32_t Clamp(unsigned long long value)
{
	return value > 0xFFFFFFFFULL ? 0xFFFFFFFFU : (uint32_t)value;
}

int GetDiskFreeSpaceA(const char *root, uint32_t *sectorsPerCluster, uint32_t *bytesPerSector,
	uint32_t *freeClusters, uint32_t *totalClusters)
{
	char path[4096];
	struct statvfs fs;
	size_t i;

	if (root == NULL || strlen(root) >= sizeof(path))
	{
		return 0;
	}
	/* The root comes as Windows writes it, e.g. "D:\" or "/srv/cdwriter\". */
	for (i = 0; root[i] != '\0'; i++)
	{
		path[i] = root[i] == '\\' ? '/' : root[i];
	}
	path[i] = '\0';
	if (statvfs(path, &fs) != 0)
	{
		return 0;
	}
	*bytesPerSector = BYTES_PER_SECTOR;
	*sectorsPerCluster = Clamp(fs.f_frsize / BYTES_PER_SECTOR);
	*freeClusters = Clamp(fs.f_bavail);
	*totalClusters = Clamp(fs.f_blocks);
	return 1;
}
