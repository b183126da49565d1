/*
 * Stand-in for the product's Helpers.DLL: GetServiceAccount answers the account a Windows
 * service runs as, from the registry value Windows keeps it in
 * (HKLM\SYSTEM\CurrentControlSet\Services\<service>, value ObjectName), read from Mono's file
 * registry (MONO_REGISTRY_PATH, or /etc/mono/registry), which the settings script writes.
 * Strings are UTF-16, as the caller marshals them; the account is handed back in a buffer the
 * caller's marshaller frees.
 */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_TEXT 4096

/* The UTF-16 name as lower-case ASCII, as Mono names a key's folder. */
static int KeyFolder(const uint16_t *name, char *folder, size_t size)
{
	size_t i;
	for (i = 0; name[i] != 0; i++)
	{
		if (name[i] > 0x7F || i + 1 >= size)
		{
			return 0;
		}
		folder[i] = (char)tolower(name[i]);
	}
	folder[i] = '\0';
	return i > 0;
}

/* The text of <value name="...">text</value> in a values.xml file, with its entities undone. */
static int ReadValue(const char *file, const char *name, char *value, size_t size)
{
	char text[MAX_TEXT * 4];
	char key[256];
	const char *start, *end, *p;
	size_t n = 0, length;
	FILE *f = fopen(file, "r");

	if (f == NULL)
	{
		return 0;
	}
	length = fread(text, 1, sizeof(text) - 1, f);
	fclose(f);
	text[length] = '\0';
	snprintf(key, sizeof(key), "name=\"%s\"", name);
	start = strstr(text, key);
	if (start == NULL || (start = strchr(start, '>')) == NULL || (end = strstr(start, "</value>")) == NULL)
	{
		return 0;
	}
	for (p = start + 1; p < end && n + 1 < size; p++)
	{
		if (*p == '&')
		{
			static const char *entities[][2] = { { "&lt;", "<" }, { "&gt;", ">" }, { "&amp;", "&" }, { "&quot;", "\"" }, { "&apos;", "'" } };
			size_t e;
			for (e = 0; e < sizeof(entities) / sizeof(entities[0]); e++)
			{
				if (strncmp(p, entities[e][0], strlen(entities[e][0])) == 0)
				{
					value[n++] = entities[e][1][0];
					p += strlen(entities[e][0]) - 1;
					break;
				}
			}
			if (e < sizeof(entities) / sizeof(entities[0]))
			{
				continue;
			}
		}
		value[n++] = *p;
	}
	value[n] = '\0';
	return 1;
}

/* UTF-8 text as a new UTF-16 string (characters of the basic plane). */
static uint16_t *Utf16(const char *text)
{
	size_t i = 0, n = 0, length = strlen(text);
	uint16_t *result = malloc((length + 1) * sizeof(uint16_t));

	if (result == NULL)
	{
		return NULL;
	}
	while (i < length)
	{
		unsigned char c = (unsigned char)text[i];
		if (c < 0x80)
		{
			result[n++] = c;
			i++;
		}
		else if ((c & 0xE0) == 0xC0 && i + 1 < length)
		{
			result[n++] = (uint16_t)(((c & 0x1F) << 6) | (text[i + 1] & 0x3F));
			i += 2;
		}
		else if (i + 2 < length)
		{
			result[n++] = (uint16_t)(((c & 0x0F) << 12) | ((text[i + 1] & 0x3F) << 6) | (text[i + 2] & 0x3F));
			i += 3;
		}
		else
		{
			break;
		}
	}
	result[n] = 0;
	return result;
}

/*
 * The account is always handed back in a new buffer, an empty one when the service is not
 * known: the caller's marshaller frees whatever the pointer holds after the call.
 */
int GetServiceAccount(const uint16_t *serviceName, uint16_t **account)
{
	char service[256];
	char file[MAX_TEXT];
	char value[MAX_TEXT] = "";
	const char *root = getenv("MONO_REGISTRY_PATH");
	int found = 0;
	uint16_t *text;

	if (account == NULL)
	{
		return 0;
	}
	if (serviceName != NULL && KeyFolder(serviceName, service, sizeof(service)))
	{
		snprintf(file, sizeof(file), "%s/LocalMachine/system/currentcontrolset/services/%s/values.xml",
			root != NULL ? root : "/etc/mono/registry", service);
		found = ReadValue(file, "ObjectName", value, sizeof(value));
	}
	if ((text = Utf16(found ? value : "")) == NULL)
	{
		return 0;
	}
	*account = text;
	return found;
}
