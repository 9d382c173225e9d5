/*
 * Stand-in for STMicroelectronics' Files.dll (not ST's code), written from the calls the
 * STFamily_Flash plug-in makes (014 STM_FilesWrapper.cs): it loads Intel hex (.hex) and
 * Motorola S-record (.s19, .s28, .s37) images as lists of elements, reads .STmap memory maps
 * (INI text: a [Product] section with MAPNAME, PacketSize and PagesPerSector, then one section
 * a sector with Name, Index, Address, Size and Type; numbers in hex) and cuts an image to a map.
 * Built with gcc into build/Targets/libFiles.so, which Mono loads for DllImport("Files.dll").
 */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint8_t BYTE;
typedef uint16_t WORD;
typedef uint32_t DWORD;
typedef int32_t BOOL;

#define FILES_NOERROR 0x12340000
#define FILES_ERROR_OFFSET 0x12346000
#define FILES_BADSUFFIX (FILES_ERROR_OFFSET + 2)
#define FILES_UNABLETOOPENFILE (FILES_ERROR_OFFSET + 3)
#define FILES_BADFORMAT (FILES_ERROR_OFFSET + 5)
#define FILES_BADADDRESSRANGE (FILES_ERROR_OFFSET + 6)
#define FILES_BADPARAMETER (FILES_ERROR_OFFSET + 8)
#define BIT_READABLE 0x01

typedef struct {
	DWORD dwAddress;
	DWORD dwDataLength;
	BYTE *Data;
} IMAGEELEMENT;

typedef struct {
	char *Name;
	DWORD dwStartAddress, dwAliasedAddress, dwSectorIndex, dwSectorSize;
	BYTE bSectorType;
	BOOL UseForOperation, UseForErase, UseForUpload, UseForWriteProtect;
} MAPPINGSECTOR;

typedef struct {
	BYTE nAlternate;
	char Name[260];
	DWORD NbSectors;
	MAPPINGSECTOR *pSectors;
} MAPPING;

typedef struct {
	BYTE nAlternate;
	char Name[260];
	DWORD NbElements;
	IMAGEELEMENT *Elements;
} IMAGE;

/* Adds bytes to an image: to its last element when they follow it, else as a new element */
static void add_data(IMAGE *image, DWORD address, const BYTE *data, DWORD length)
{
	IMAGEELEMENT *last = image->NbElements ? &image->Elements[image->NbElements - 1] : NULL;

	if (!last || last->dwAddress + last->dwDataLength != address) {
		image->Elements = realloc(image->Elements, ++image->NbElements * sizeof *last);
		last = &image->Elements[image->NbElements - 1];
		*last = (IMAGEELEMENT){ address, 0, NULL };
	}
	last->Data = realloc(last->Data, last->dwDataLength + length);
	memcpy(last->Data + last->dwDataLength, data, length);
	last->dwDataLength += length;
}

/* Reads the hex digit pairs of a record; returns their count, or -1 if anything else follows */
static int hex_bytes(const char *text, BYTE *bytes)
{
	int count = 0;
	unsigned value;

	for (; isxdigit((unsigned char)text[0]) && isxdigit((unsigned char)text[1]); text += 2) {
		sscanf(text, "%2x", &value);
		bytes[count++] = value;
	}
	return text[strspn(text, " \t\r\n")] ? -1 : count;
}

static int sum(const BYTE *bytes, int count)
{
	int total = 0;

	while (count--)
		total += *bytes++;
	return total & 0xFF;
}

/* Intel hex: data (00), end (01), extended segment (02) and linear (04) address records; bytes sum to 0 */
static DWORD load_intel(FILE *file, IMAGE *image)
{
	char line[1024];
	BYTE b[512];
	DWORD base = 0;
	int n;

	while (fgets(line, sizeof line, file)) {
		if (!line[strspn(line, " \t\r\n")])
			continue;
		if (line[0] != ':' || (n = hex_bytes(line + 1, b)) < 5 || n != b[0] + 5 || sum(b, n) != 0)
			return FILES_BADFORMAT;
		if (b[3] == 0x00)
			add_data(image, base + (b[1] << 8 | b[2]), b + 4, b[0]);
		else if (b[3] == 0x01)
			break;
		else if (b[3] == 0x02 || b[3] == 0x04)
			base = (DWORD)(b[4] << 8 | b[5]) << (b[3] == 0x02 ? 4 : 16);
	}
	return FILES_NOERROR;
}

/* Motorola S-records: data in S1, S2, S3 (2, 3, 4 address bytes); bytes from the count on sum to 0xFF */
static DWORD load_motorola(FILE *file, IMAGE *image)
{
	char line[1024];
	BYTE b[512];
	DWORD address;
	int n, size, i;

	while (fgets(line, sizeof line, file)) {
		if (!line[strspn(line, " \t\r\n")])
			continue;
		if (line[0] != 'S' || (n = hex_bytes(line + 2, b)) < 3 || n != b[0] + 1 || sum(b, n) != 0xFF)
			return FILES_BADFORMAT;
		size = line[1] - '1' + 2;
		if (line[1] >= '1' && line[1] <= '3' && n > size + 2) {
			for (address = 0, i = 1; i <= size; i++)
				address = address << 8 | b[i];
			add_data(image, address, b + 1 + size, n - size - 2);
		}
	}
	return FILES_NOERROR;
}

DWORD FILES_ImageFromFile(const char *pPathFile, IMAGE **pImage, BYTE nAlternate)
{
	const char *suffix = strrchr(pPathFile, '.');
	int intel = suffix && !strcasecmp(suffix, ".hex");
	FILE *file;
	IMAGE *image;
	DWORD result;

	if (!intel && !(suffix && (!strcasecmp(suffix, ".s19") || !strcasecmp(suffix, ".s28") || !strcasecmp(suffix, ".s37"))))
		return FILES_BADSUFFIX;
	if (!(file = fopen(pPathFile, "r")))
		return FILES_UNABLETOOPENFILE;
	image = calloc(1, sizeof *image);
	image->nAlternate = nAlternate;
	result = intel ? load_intel(file, image) : load_motorola(file, image);
	fclose(file);
	if (result == FILES_NOERROR)
		*pImage = image;
	return result;
}

DWORD FILES_SetImageName(IMAGE *Handle, const char *Name)
{
	snprintf(Handle->Name, sizeof Handle->Name, "%s", Name);
	return FILES_NOERROR;
}

DWORD FILES_GetImageNbElement(IMAGE *Handle, DWORD *pNbElements)
{
	*pNbElements = Handle->NbElements;
	return FILES_NOERROR;
}

/* Gives an element's address and length, and copies its data when the caller gives a buffer */
DWORD FILES_GetImageElement(IMAGE *Handle, DWORD dwRank, IMAGEELEMENT *pElement)
{
	IMAGEELEMENT *element;

	if (dwRank >= Handle->NbElements)
		return FILES_BADPARAMETER;
	element = &Handle->Elements[dwRank];
	pElement->dwAddress = element->dwAddress;
	pElement->dwDataLength = element->dwDataLength;
	if (pElement->Data)
		memcpy(pElement->Data, element->Data, element->dwDataLength);
	return FILES_NOERROR;
}

static int by_address(const void *a, const void *b)
{
	DWORD x = ((const IMAGEELEMENT *)a)->dwAddress, y = ((const IMAGEELEMENT *)b)->dwAddress;

	return x < y ? -1 : x > y;
}

/* Keeps the parts of the elements inside the map's readable sectors (the plug-in asks for
 * OPERATION_UPLOAD with no trimming of 0xFF), sorted by address, contiguous parts joined;
 * returns FILES_BADADDRESSRANGE when data lay outside them */
DWORD FILES_FilterImageForOperation(IMAGE *Handle, MAPPING *pMapping, DWORD Operation, BOOL bTruncateLeadFFForUpgrade)
{
	IMAGEELEMENT *parts = malloc((Handle->NbElements * pMapping->NbSectors + 1) * sizeof *parts);
	IMAGE filtered = { 0 };
	DWORD count = 0, kept = 0, total = 0, i, k;

	for (i = 0; i < Handle->NbElements; i++)
		for (k = 0; k < pMapping->NbSectors; k++) {
			IMAGEELEMENT *e = &Handle->Elements[i];
			MAPPINGSECTOR *s = &pMapping->pSectors[k];
			uint64_t start = e->dwAddress > s->dwStartAddress ? e->dwAddress : s->dwStartAddress;
			uint64_t end = (uint64_t)e->dwAddress + e->dwDataLength;

			if (end > (uint64_t)s->dwStartAddress + s->dwSectorSize)
				end = (uint64_t)s->dwStartAddress + s->dwSectorSize;
			if ((s->bSectorType & BIT_READABLE) && start < end) {
				parts[count++] = (IMAGEELEMENT){ start, end - start, e->Data + (start - e->dwAddress) };
				kept += end - start;
			}
		}
	qsort(parts, count, sizeof *parts, by_address);
	for (i = 0; i < count; i++)
		add_data(&filtered, parts[i].dwAddress, parts[i].Data, parts[i].dwDataLength);
	for (i = 0; i < Handle->NbElements; i++) {
		total += Handle->Elements[i].dwDataLength;
		free(Handle->Elements[i].Data);
	}
	free(Handle->Elements);
	free(parts);
	Handle->NbElements = filtered.NbElements;
	Handle->Elements = filtered.Elements;
	return kept < total ? FILES_BADADDRESSRANGE : FILES_NOERROR;
}

/* Reads a map: its sector count, packet size and pages per sector, and, given a mapping whose
 * pSectors has room for them, its name and sectors. MapName is left as the caller gave it. */
DWORD FILES_GetMemoryMapping(const char *pPathFile, WORD *Size, char **MapName, WORD *PacketSize, MAPPING *pMapping, BYTE *PagesPerSector)
{
	FILE *file = fopen(pPathFile, "r");
	char line[512], name[260] = "", *value;
	MAPPINGSECTOR *sector = NULL;
	int product = 0, count = 0;
	unsigned long number;

	if (!file)
		return FILES_UNABLETOOPENFILE;
	while (fgets(line, sizeof line, file)) {
		line[strcspn(line, "\r\n")] = '\0';
		if (line[0] == '[') {
			product = !strcasecmp(line, "[Product]");
			sector = !product && pMapping ? &pMapping->pSectors[count] : NULL;
			if (sector)
				memset(sector, 0, sizeof *sector);
			count += !product;
			continue;
		}
		if (!(value = strchr(line, '=')))
			continue;
		*value++ = '\0';
		number = strtoul(value, NULL, 16);
		if (product && !strcasecmp(line, "MAPNAME"))
			snprintf(name, sizeof name, "%s", value);
		else if (product && !strcasecmp(line, "PacketSize"))
			*PacketSize = number;
		else if (product && !strcasecmp(line, "PagesPerSector"))
			*PagesPerSector = number;
		else if (sector && !strcasecmp(line, "Name"))
			sector->Name = strdup(value);
		else if (sector && !strcasecmp(line, "Index"))
			sector->dwSectorIndex = number;
		else if (sector && !strcasecmp(line, "Address"))
			sector->dwStartAddress = sector->dwAliasedAddress = number;
		else if (sector && !strcasecmp(line, "Size"))
			sector->dwSectorSize = number;
		else if (sector && !strcasecmp(line, "Type"))
			sector->bSectorType = number;
	}
	fclose(file);
	*Size = count;
	if (pMapping) {
		pMapping->NbSectors = count;
		snprintf(pMapping->Name, sizeof pMapping->Name, "%s", name);
	}
	return FILES_NOERROR;
}
