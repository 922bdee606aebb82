/*
 * Stand-in for the three Windows kernel32 calls of EncoreLite.Infrastructure.Utilities, on glibc's
 * locale data. Mono maps kernel32.dll to this library (EncoreLite.Infrastructure.dll.config).
 */
#define _GNU_SOURCE
#include <langinfo.h>
#include <locale.h>
#include <stdint.h>
#include <string.h>

#define GEO_ISO3 0x0005
#define LOCALE_USER_DEFAULT 0x0400

/* The user's nation: the numeric country code of the address locale, 0 when it names none. */
int GetUserGeoID(int geoClass)
{
    setlocale(LC_ADDRESS, "");
    return (int)(intptr_t)nl_langinfo(_NL_ADDRESS_COUNTRY_NUM);
}

int GetUserDefaultLCID(void)
{
    return LOCALE_USER_DEFAULT;
}

/* Writes the three-letter code of a known geo id; an unknown id or type writes nothing and gives 0. */
int GetGeoInfo(int geoId, int geoType, char *geoData, int length, int languageId)
{
    const char *code;

    if (geoType != GEO_ISO3 || geoId == 0 || geoId != GetUserGeoID(16))
    {
        return 0;
    }

    code = nl_langinfo(_NL_ADDRESS_COUNTRY_AB3);
    if (code == NULL || code[0] == '\0' || (int)strlen(code) >= length)
    {
        return 0;
    }

    strcpy(geoData, code);
    return (int)strlen(code) + 1;
}
