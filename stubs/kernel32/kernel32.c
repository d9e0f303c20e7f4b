/* Stand-in for Windows' kernel32 (only GetUserDefaultLCID, which OriginalLanguage calls):
   the LCID of the user's locale, read from LC_ALL, else LANG ("ll_CC[.codeset][@modifier]"). */
#include <stdlib.h>
#include <string.h>

static const struct { const char *name; int lcid; } locales[] = {
    { "cs_CZ", 0x0405 }, { "da_DK", 0x0406 }, { "de_DE", 0x0407 }, { "de_CH", 0x0807 },
    { "de_AT", 0x0C07 }, { "el_GR", 0x0408 }, { "en_US", 0x0409 }, { "en_CA", 0x1009 },
    { "en_GB", 0x0809 }, { "en_AU", 0x0C09 }, { "en_NZ", 0x1409 }, { "en_IE", 0x1809 },
    { "es_ES", 0x0C0A }, { "es_MX", 0x080A }, { "fi_FI", 0x040B }, { "fr_FR", 0x040C },
    { "fr_BE", 0x080C }, { "fr_CA", 0x0C0C }, { "fr_CH", 0x100C }, { "nl_BE", 0x0813 },
    { "hu_HU", 0x040E }, { "is_IS", 0x040F }, { "it_IT", 0x0410 }, { "it_CH", 0x0810 },
    { "ja_JP", 0x0411 }, { "nl_NL", 0x0413 }, { "nb_NO", 0x0414 }, { "nn_NO", 0x0814 },
    { "pl_PL", 0x0415 }, { "pt_BR", 0x0416 }, { "pt_PT", 0x0816 }, { "ru_RU", 0x0419 },
    { "sk_SK", 0x041B }, { "sv_SE", 0x041D }, { "tr_TR", 0x041F },
};

int GetUserDefaultLCID(void)
{
    const char *name = getenv("LC_ALL");
    if (name == NULL || *name == '\0') name = getenv("LANG");
    if (name == NULL || strlen(name) < 5 || (name[5] != '\0' && name[5] != '.' && name[5] != '@'))
        return 0x0409;
    for (size_t i = 0; i < sizeof locales / sizeof locales[0]; i++)
        if (strncmp(name, locales[i].name, 5) == 0) return locales[i].lcid;
    return 0x0409;
}
